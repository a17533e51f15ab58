namespace JalroLia.State;

/// <summary>One programmatic connection credential: its title, the id and secret inside it, where
/// it points, and an optional template text that may be empty.</summary>
public sealed class AlgoCredential(string title, string id, string secret, string endpoint, string template = "")
{
    /// <summary>
    /// Every value is fixed at construction. Template is empty when none is given.
    /// </summary>
    public string Title { get; } = title;
    public string Id { get; } = id;
    public string Secret { get; } = secret;
    public string Endpoint { get; } = endpoint;
    public string Template { get; } = template;
}
