namespace JalroLia.State;

/// <summary>The author of an assistant panel message.</summary>
public enum AssistantRole { User, Assistant }

/// <summary>
/// A trade card's lifecycle. Idle waits to be placed; Placing marks a command
/// in flight; Placed and Failed are the settled outcomes.
/// </summary>
public enum CardPlacement { Idle, Placing, Placed, Failed }
