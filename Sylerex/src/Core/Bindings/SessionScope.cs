namespace Sylerex.Core.Bindings;

/// <summary>
/// One broker login on this machine: the key under which its session tokens are stored. Two
/// scopes are equal when broker key, endpoint and account number are.
/// </summary>
public sealed record SessionScope(string BrokerKey, string Endpoint, string AccountNumber)
{
    /// <summary>Stable text form used to name the scope's stored entries.</summary>
    public string Identifier => $"{BrokerKey}|{Endpoint}|{AccountNumber}";
}

public sealed partial class SessionTokenStoreException
{
    public SessionTokenStoreException(string message, int? win32Error)
        : base(win32Error is { } code ? $"{message} (Win32 error {code})" : message) =>
        Win32Error = win32Error;
}
