using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Sylerex.Core.Bindings;

/// <summary>Store failure that must never be mistaken for "no session".</summary>
public sealed partial class SessionTokenStoreException : Exception
{
    /// <summary>
    /// Null when the failure is a decode error rather than a failed Win32 call.
    /// </summary>
    public int? Win32Error { get; }
}

public interface ISessionTokenStore
{
    /// <summary>
    /// Null means no stored session; any read or decode failure throws SessionTokenStoreException
    /// instead.
    /// </summary>
    SessionTokens? Load(SessionScope scope);

    /// <summary>
    /// Whole-bundle replacement: bundles are chunked, and the manifest
    /// is written last, after every chunk.
    /// </summary>
    void Replace(SessionTokens tokens, SessionScope scope);
    void Clear(SessionScope scope);
}

/// <summary>
/// DPAPI-backed Windows Credential Manager store. Payloads can be wider than a
/// single chunk, so bundles are chunked under per-scope targets; discovery is
/// manifest-driven, never by scanning the credential list.
/// </summary>
public sealed class CredentialManagerTokenStore : ISessionTokenStore
{
    private readonly string _service;

    public CredentialManagerTokenStore(string service = "ai.sylerex.terminal.session") =>
        _service = service;

    /// <summary>
    /// Manifest key; chunk keys append "!chunk" and the index, e.g. service "s" and scope
    /// identifier "a" give "s/a" and "s/a!chunk0".
    /// </summary>
    private string Target(SessionScope scope) => _service + "/" + scope.Identifier;
    private string ChunkTarget(SessionScope scope, int index) => Target(scope) + "!chunk" + index;

    /// <summary>
    /// Returns null only when the manifest entry is absent; a missing chunk or undecodable content
    /// throws.
    /// </summary>
    public SessionTokens? Load(SessionScope scope)
    {
        var manifestBytes = ReadBlob(Target(scope));
        if (manifestBytes is null)
        {
            return null;
        }

        var manifest = Deserialize<Envelope>(manifestBytes);
        string json;
        // Zero chunks means the JSON is inline in the manifest, so a null Payload is corrupt.
        if (manifest.Chunks == 0)
        {
            json = manifest.Payload ?? throw Corrupt();
        }
        else
        {
            // A manifest counting chunks that cannot be read is corrupt, not empty.
            var builder = new StringBuilder();
            for (var index = 0; index < manifest.Chunks; index++)
            {
                var chunk = ReadBlob(ChunkTarget(scope, index)) ?? throw Corrupt();
                builder.Append(Encoding.UTF8.GetString(chunk));
            }

            json = builder.ToString();
        }

        return Deserialize<SessionTokens>(Encoding.UTF8.GetBytes(json));
    }

    public void Replace(SessionTokens tokens, SessionScope scope)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var json = JsonSerializer.Serialize(tokens);
        var bytes = Encoding.UTF8.GetBytes(json);

        // Bundles up to ChunkBytes stay inline, so the manifest is the only entry written.
        if (bytes.Length <= ChunkBytes)
        {
            WriteBlob(Target(scope), Serialize(new Envelope(0, json)));
        }
        else
        {
            // Ceiling division, e.g. 4500 bytes gives 3 chunks of 2000, 2000 and 500 bytes.
            var chunks = (bytes.Length + ChunkBytes - 1) / ChunkBytes;
            for (var index = 0; index < chunks; index++)
            {
                var slice = bytes.AsSpan(
                    index * ChunkBytes,
                    Math.Min(ChunkBytes, bytes.Length - (index * ChunkBytes)));
                WriteBlob(ChunkTarget(scope, index), slice.ToArray());
            }

            // The manifest is written last, after every chunk.
            WriteBlob(Target(scope), Serialize(new Envelope(chunks, null)));
        }

        // Prune stale chunks from a wider previous login only AFTER the commit
        // point, never before: pruning first would let an interleaved Load in
        // this window see the old manifest with a now-deleted chunk and treat
        // a valid bundle as corrupt. New manifest readers never read
        // them. Contiguous by construction, so stop at the first missing index.
        for (var stale = ChunkCountCeiling(bytes.Length); stale < MaxChunks; stale++)
        {
            // DeleteQuiet is false on any failure, not only not-found, so pruning stops at the
            // first entry it cannot delete.
            if (!DeleteQuiet(ChunkTarget(scope, stale)))
            {
                break;
            }
        }
    }

    /// <summary>
    /// The manifest goes first, so once chunks start disappearing no stored manifest still counts
    /// them.
    /// </summary>
    public void Clear(SessionScope scope)
    {
        // Logout deletes every chunk too — never a hardcoded integer.
        // NOT_FOUND is allowed (real CredDelete returns it for a missing target).
        Delete(Target(scope));
        // MaxChunks bounds the sweep: 64 chunks of 2000 bytes cover 128000 bytes.
        for (var index = 0; index < MaxChunks; index++)
        {
            if (!DeleteQuiet(ChunkTarget(scope, index)))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Matches the inline branch in Replace: 2000 bytes gives 0, 2001 gives 2.
    /// </summary>
    private static int ChunkCountCeiling(int byteLength) =>
        byteLength <= ChunkBytes ? 0 : (byteLength + ChunkBytes - 1) / ChunkBytes;

    private static SessionTokenStoreException Corrupt() =>
        new("stored credential did not decode; treated as an error, not as \"no tokens\"", null);

    private static byte[] Serialize<T>(T value) =>
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));

    /// <summary>
    /// Both malformed JSON and a null result become Corrupt, so callers see one exception type.
    /// </summary>
    private static T Deserialize<T>(byte[] blob)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(blob))
                ?? throw Corrupt();
        }
        catch (JsonException)
        {
            throw Corrupt();
        }
    }

    /// <summary>
    /// Only ERROR_NOT_FOUND maps to null; every other CredRead failure throws.
    /// </summary>
    private static byte[]? ReadBlob(string target)
    {
        if (!CredReadW(target, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound)
            {
                return null; // genuinely absent
            }

            throw new SessionTokenStoreException("CredRead failed for the session scope", error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var bytes = new byte[credential.CredentialBlobSize];
            // A zero-size blob yields an empty array, not null, keeping "present but empty"
            // distinct from absent.
            if (credential.CredentialBlobSize > 0)
            {
                Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            }

            return bytes;
        }
        finally
        {
            // CredRead allocates this buffer; it must be released with CredFree even when
            // marshalling throws.
            CredFree(pointer);
        }
    }

    private static void WriteBlob(string target, byte[] blob)
    {
        // Unmanaged copies live only for the CredWrite call and are freed in finally even if it
        // throws.
        var targetPtr = Marshal.StringToHGlobalUni(target);
        var userPtr = Marshal.StringToHGlobalUni("sylerex-terminal");
        var blobPtr = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, blobPtr, blob.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = targetPtr,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = blobPtr,
                Persist = CredPersistLocalMachine,
                UserName = userPtr
            };
            // CredWrite creates or replaces the credential with this target and type.
            if (!CredWriteW(ref credential, 0))
            {
                throw new SessionTokenStoreException(
                    "CredWrite failed for the session scope",
                    Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blobPtr);
            Marshal.FreeHGlobal(userPtr);
            Marshal.FreeHGlobal(targetPtr);
        }
    }

    private static void Delete(string target)
    {
        if (!CredDeleteW(target, CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
            {
                throw new SessionTokenStoreException("CredDelete failed for the session scope", error);
            }
        }
    }

    /// <summary>
    /// True only when an entry was actually deleted; errors, including not-found, are not reported.
    /// </summary>
    private static bool DeleteQuiet(string target)
    {
        if (!CredDeleteW(target, CredTypeGeneric, 0))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Manifest shape: either Chunks &gt; 0 with a null Payload, or Chunks 0 with the JSON inline.
    /// </summary>
    private sealed record Envelope(int Chunks, string? Payload);

    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(
        string target,
        uint type,
        uint flags,
        out nint credential);

    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW(ref Credential credential, uint flags);

    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32")]
    private static extern void CredFree(nint buffer);

    /// <summary>
    /// Field order must mirror the native CREDENTIALW layout; reordering breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public nint TargetName;
        public nint Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    // Small chunks keep every CREDENTIAL blob under the 2560-byte ceiling.
    private const int ChunkBytes = 2000;
    /// <summary>
    /// Also caps the stale-chunk and logout sweeps.
    /// </summary>
    private const int MaxChunks = 64;
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168; // ERROR_NOT_FOUND
}
