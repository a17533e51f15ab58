namespace Sylerex;

/// <summary>
/// Types of the native <c>mfx_</c> ABI that the statement export hands to the engine library's
/// statement formatter (JalroLia.JalroLiaInterop.mfx_statement_document).
/// </summary>
internal static class Interop
{
    internal const uint MFX_ABI_VERSION = 1;

    /// <summary>A statement for the formatter: the ABI version, one ledger line per row, and the
    /// row count, which must equal the length of Rows.</summary>
    internal struct mfx_statement_v1
    {
        public uint Version;
        public string[] Rows;
        public ulong RowCount;
    }
}
