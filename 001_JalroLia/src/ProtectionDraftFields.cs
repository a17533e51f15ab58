namespace JalroLia;

// PLACEHOLDER (to be completed): the ticket's stop-loss / take-profit drafts.
internal sealed class ProtectionDraftFields { }
