namespace JalroLia;

// PLACEHOLDER (to be completed): one field of a bot's configuration schema.
internal sealed class AlgoField { }
