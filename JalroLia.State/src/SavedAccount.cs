namespace JalroLia.State;

/// <summary>One broker/login session on this machine. Secrets never live here: it holds no token
/// and no password.</summary>
public sealed record SavedAccount(string BrokerKey, string BrokerName, string Endpoint, string AccountNumber, bool IsDemo = false)
{
    /// <summary>
    /// Derived from the record's fields on each read and kept out of the JSON, so it is never
    /// persisted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Sylerex.Core.Bindings.SessionScope Scope => new(BrokerKey, Endpoint, AccountNumber);

    /// <summary>
    /// The Id is broker key and account number, for example "abc:12345". LastAccountId holds this
    /// form.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string Id => $"{BrokerKey}:{AccountNumber}";

    public Sylerex.Desktop.V1.BrokerDisplay ToBroker() => new()
    {
        BrokerKey = BrokerKey,
        BrokerName = BrokerName,
        GrpcEndpoint = Endpoint,
        IsDemoOnly = IsDemo,
    };
}

/// <summary>The accounts this terminal has connected, and which one was used last.
///
/// This is this machine's convenience, not a credential: it holds no token and no password, and
/// files written before it kept accounts are read as one account each.</summary>
internal sealed record SavedAccounts(System.Collections.Generic.List<SavedAccount> Accounts, string? LastAccountId)
{
    public static SavedAccounts Load(string? path)
    {
        if (path is null || !File.Exists(path))
            return new SavedAccounts([], null);

        var json = File.ReadAllText(path);
        var many = System.Text.Json.JsonSerializer.Deserialize<SavedAccounts>(json);
        // An old single-account file has no Accounts property, so it deserializes here with a null
        // list.
        if (many?.Accounts is not null)
            return many;

        // The file written before there were several. It was the same object with no envelope,
        // and losing it would cost every existing install its remembered account.
        if (System.Text.Json.JsonSerializer.Deserialize<SavedAccount>(json) is
            { BrokerKey.Length: > 0, Endpoint.Length: > 0, AccountNumber.Length: > 0 } one)
            return new SavedAccounts([one], one.Id);

        return new SavedAccounts([], null);
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The temp name is unique per writer so concurrent saves do not clash, and the finally
        // deletes it, so a failed write cannot strand a file behind it.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(this));
            // Overwriting replaces any previous file in one move.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is already gone, and File.Delete does nothing
            // for a missing file.
            File.Delete(temp);
        }
    }
}
