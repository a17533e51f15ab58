/*
 * Defines a protobuf message holding a repeated list of HistoryRow entries, a string cursor and a
 * 64-bit total, and converts it to and from the protobuf wire format. Writing runs WriteTo, then
 * WriteRawMessage, then InternalWriteTo, and CalculateSize gives the matching byte count. Reading
 * runs MergeFrom(CodedInputStream), then InternalMergeFrom, which appends rows and overwrites the
 * scalars. Fields with unrecognized tags are kept in _unknownFields and written back out, so they
 * survive a read-write round trip.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Sylerex.Desktop.V1;

/// <summary>One page of loaded history rows, with a cursor for the next page and a total count.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class HistoryLoaded : IMessage<HistoryLoaded>, IMessage, IEquatable<HistoryLoaded>, IDeepCloneable<HistoryLoaded>, IBufferMessage
{
    public const int RowsFieldNumber = 1;
    public const int NextCursorFieldNumber = 2;
    public const int TotalFieldNumber = 3;

    private static readonly MessageParser<HistoryLoaded> _parser = new MessageParser<HistoryLoaded>(() => new HistoryLoaded());
    /// <summary>
    /// Tag 10 is field 1 with wire type 2 (1 &lt;&lt; 3 | 2), so each row is written as a
    /// length-delimited embedded message and parsed with HistoryRow.Parser.
    /// </summary>
    private static readonly FieldCodec<HistoryRow> _repeated_rows_codec = FieldCodec.ForMessage(10u, HistoryRow.Parser);

    /// <summary>
    /// Stays null until a merge meets an unrecognized field; Equals, GetHashCode, CalculateSize and
    /// InternalWriteTo all treat null as having no extra fields.
    /// </summary>
    private UnknownFieldSet? _unknownFields;
    /// <summary>
    /// The list object is never replaced after construction, so callers change the rows through
    /// Rows in place.
    /// </summary>
    private readonly RepeatedField<HistoryRow> rows_ = new RepeatedField<HistoryRow>();
    private string nextCursor_ = "";
    private long total_;

    public static MessageParser<HistoryLoaded> Parser => _parser;

    public static MessageDescriptor Descriptor => CoreReflection.Descriptor.MessageTypes[46];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public HistoryLoaded()
    {
    }

    public HistoryLoaded(HistoryLoaded other) : this()
    {
        // Cloning gives this copy its own list, so adding rows to or removing rows from the copy
        // leaves the source message's list as it was.
        rows_ = other.rows_.Clone();
        nextCursor_ = other.nextCursor_;
        total_ = other.total_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public HistoryLoaded Clone() => new HistoryLoaded(this);

    public RepeatedField<HistoryRow> Rows => rows_;

    public string NextCursor
    {
        get => nextCursor_;
        // CheckNotNull throws for null, so the cursor is always a string and is empty when unset.
        set => nextCursor_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public long Total
    {
        get => total_;
        set => total_ = value;
    }

    public override bool Equals(object? other) => Equals(other as HistoryLoaded);

    public bool Equals(HistoryLoaded? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        // RepeatedField equality compares element by element in order, so the same rows in a
        // different order are not equal.
        if (!rows_.Equals(other.rows_)) return false;
        if (NextCursor != other.NextCursor) return false;
        if (Total != other.Total) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        int hash = 1;
        hash ^= rows_.GetHashCode();
        // Default values are skipped here, matching the write path, where an empty cursor or a
        // zero total is not emitted.
        if (NextCursor.Length != 0) hash ^= NextCursor.GetHashCode();
        if (Total != 0L) hash ^= Total.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Rows come first, one tag-10 record per element; an empty list writes nothing.
        rows_.WriteTo(ref output, _repeated_rows_codec);
        if (NextCursor.Length != 0)
        {
            // 18 is field 2 with wire type 2, a length-delimited string; an empty cursor is
            // omitted, so a reader gets the empty default back.
            output.WriteRawTag(18);
            output.WriteString(NextCursor);
        }
        if (Total != 0L)
        {
            // 24 is field 3 with wire type 0, a varint; a zero Total is not written.
            output.WriteRawTag(24);
            output.WriteInt64(Total);
        }
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        int size = 0;
        size += rows_.CalculateSize(_repeated_rows_codec);
        // Each tag fits in one byte, hence the 1 +. For example, NextCursor "abc" costs 1 tag byte
        // + 1 length byte + 3 bytes = 5, and Total 5 costs 1 + 1 = 2.
        if (NextCursor.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(NextCursor);
        if (Total != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(Total);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(HistoryLoaded other)
    {
        if (other == null) return;
        // Rows from other are appended, never replaced, while the scalars below overwrite only
        // when other holds a non-default value, so a merge cannot clear NextCursor to empty or
        // Total to zero.
        rows_.Add(other.rows_);
        if (other.NextCursor.Length != 0) NextCursor = other.NextCursor;
        if (other.Total != 0L) Total = other.Total;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of the input or of the current length-limited message,
        // which ends the loop.
        while ((tag = input.ReadTag()) != 0u)
        {
            // End of an enclosing group.
            if ((tag & 7u) == 4u) return;

            switch (tag)
            {
                case 10:
                    // Each tag-10 record adds one row; parsing into a message that already has
                    // rows appends the new rows after them.
                    rows_.AddEntriesFrom(ref input, _repeated_rows_codec);
                    break;
                case 18:
                    NextCursor = input.ReadString();
                    break;
                case 24:
                    Total = input.ReadInt64();
                    break;
                default:
                    // Any other tag, including a known field number sent with an unexpected wire
                    // type, is kept as an unknown field rather than dropped.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
