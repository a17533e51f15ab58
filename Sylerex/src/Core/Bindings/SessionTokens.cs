namespace Sylerex.Core.Bindings;

/// <summary>
/// Value record: equality compares all four token strings, while ToString never exposes them.
/// </summary>
public sealed record SessionTokens(
    string AccessToken,
    string RefreshToken,
    string ExpiresAt,
    string RefreshExpiresAt)
{
    // Tokens must never leak through ToString (session traces, exception
    // messages, diagnostics).

    public override string ToString() => "SessionTokens(redacted)";
}
