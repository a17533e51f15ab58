/*
 * Defines a protobuf message made of thirteen string fields, numbered 1 to 13, and converts it to
 * and from the protobuf wire format. InternalWriteTo and CalculateSize walk the fields in number
 * order through the WriteField and FieldSize helpers, so they skip exactly the same empty fields.
 * InternalMergeFrom maps each tag back to its property. Every field defaults to the empty string;
 * empty fields are not written, not hashed, and do not overwrite existing values during a merge.
 * Unrecognized tags are stored in _unknownFields and emitted after the known fields.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Sylerex.Desktop.V1;

/// <summary>A single account journal entry; every value is carried as text.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class JournalRow : IMessage<JournalRow>, IMessage, IEquatable<JournalRow>, IDeepCloneable<JournalRow>, IBufferMessage
{
    /// <summary>
    /// Each field number is the wire tag shifted right by three; for example, field 13 has tag 106.
    /// </summary>
    public const int EntryIdFieldNumber = 1;
    public const int EntryTypeFieldNumber = 2;
    public const int CreatedAtFieldNumber = 3;
    public const int DescriptionFieldNumber = 4;
    public const int AmountFieldNumber = 5;
    public const int BalanceAfterFieldNumber = 6;
    public const int TransactionTypeFieldNumber = 7;
    public const int TransactionStatusFieldNumber = 8;
    public const int OrderIdFieldNumber = 9;
    public const int SymbolIdFieldNumber = 10;
    public const int EventTypeFieldNumber = 11;
    public const int CommissionFieldNumber = 12;
    public const int SwapFieldNumber = 13;

    /// <summary>
    /// The factory makes a fresh JournalRow for each parse, and InternalMergeFrom then reads into
    /// it.
    /// </summary>
    private static readonly MessageParser<JournalRow> _parser = new MessageParser<JournalRow>(() => new JournalRow());

    /// <summary>
    /// Null until a merge meets an unrecognized tag; null counts as having no extra fields
    /// everywhere it is used.
    /// </summary>
    private UnknownFieldSet? _unknownFields;
    /// <summary>
    /// All string fields start as the empty string and never become null, because every setter
    /// rejects null; empty is also what an absent field reads as.
    /// </summary>
    private string entryId_ = "";
    private string entryType_ = "";
    private string createdAt_ = "";
    private string description_ = "";
    private string amount_ = "";
    private string balanceAfter_ = "";
    private string transactionType_ = "";
    private string transactionStatus_ = "";
    private string orderId_ = "";
    private string symbolId_ = "";
    private string eventType_ = "";
    private string commission_ = "";
    private string swap_ = "";

    public static MessageParser<JournalRow> Parser => _parser;

    public static MessageDescriptor Descriptor => CoreReflection.Descriptor.MessageTypes[47];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public JournalRow()
    {
    }

    public JournalRow(JournalRow other) : this()
    {
        // Strings are immutable, so copying the references is enough for an independent copy; only
        // the unknown field set needs its own Clone.
        entryId_ = other.entryId_;
        entryType_ = other.entryType_;
        createdAt_ = other.createdAt_;
        description_ = other.description_;
        amount_ = other.amount_;
        balanceAfter_ = other.balanceAfter_;
        transactionType_ = other.transactionType_;
        transactionStatus_ = other.transactionStatus_;
        orderId_ = other.orderId_;
        symbolId_ = other.symbolId_;
        eventType_ = other.eventType_;
        commission_ = other.commission_;
        swap_ = other.swap_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public JournalRow Clone() => new JournalRow(this);

    public string EntryId
    {
        get => entryId_;
        // CheckNotNull throws ArgumentNullException for null, so assigning null fails instead of
        // storing it; every setter below follows the same rule.
        set => entryId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string EntryType
    {
        get => entryType_;
        set => entryType_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string CreatedAt
    {
        get => createdAt_;
        set => createdAt_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string Description
    {
        get => description_;
        set => description_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string Amount
    {
        get => amount_;
        set => amount_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string BalanceAfter
    {
        get => balanceAfter_;
        set => balanceAfter_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string TransactionType
    {
        get => transactionType_;
        set => transactionType_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string TransactionStatus
    {
        get => transactionStatus_;
        set => transactionStatus_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string OrderId
    {
        get => orderId_;
        set => orderId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string SymbolId
    {
        get => symbolId_;
        set => symbolId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string EventType
    {
        get => eventType_;
        set => eventType_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string Commission
    {
        get => commission_;
        set => commission_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string Swap
    {
        get => swap_;
        set => swap_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    /// <summary>
    /// The as cast means a null argument or a different type compares unequal.
    /// </summary>
    public override bool Equals(object? other) => Equals(other as JournalRow);

    public bool Equals(JournalRow? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        // Strings are compared ordinally field by field; an empty field equals only another empty
        // field.
        if (EntryId != other.EntryId) return false;
        if (EntryType != other.EntryType) return false;
        if (CreatedAt != other.CreatedAt) return false;
        if (Description != other.Description) return false;
        if (Amount != other.Amount) return false;
        if (BalanceAfter != other.BalanceAfter) return false;
        if (TransactionType != other.TransactionType) return false;
        if (TransactionStatus != other.TransactionStatus) return false;
        if (OrderId != other.OrderId) return false;
        if (SymbolId != other.SymbolId) return false;
        if (EventType != other.EventType) return false;
        if (Commission != other.Commission) return false;
        if (Swap != other.Swap) return false;
        // The static object.Equals treats two null unknown sets as equal and a null set against a
        // non-null set as unequal.
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        // Empty fields are left out of the XOR, so they contribute nothing, just as if the field
        // were absent. XOR ignores which field a value came from, so the hash only narrows
        // candidates and Equals makes the final decision.
        int hash = 1;
        if (EntryId.Length != 0) hash ^= EntryId.GetHashCode();
        if (EntryType.Length != 0) hash ^= EntryType.GetHashCode();
        if (CreatedAt.Length != 0) hash ^= CreatedAt.GetHashCode();
        if (Description.Length != 0) hash ^= Description.GetHashCode();
        if (Amount.Length != 0) hash ^= Amount.GetHashCode();
        if (BalanceAfter.Length != 0) hash ^= BalanceAfter.GetHashCode();
        if (TransactionType.Length != 0) hash ^= TransactionType.GetHashCode();
        if (TransactionStatus.Length != 0) hash ^= TransactionStatus.GetHashCode();
        if (OrderId.Length != 0) hash ^= OrderId.GetHashCode();
        if (SymbolId.Length != 0) hash ^= SymbolId.GetHashCode();
        if (EventType.Length != 0) hash ^= EventType.GetHashCode();
        if (Commission.Length != 0) hash ^= Commission.GetHashCode();
        if (Swap.Length != 0) hash ^= Swap.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    /// <summary>
    /// Renders the message as diagnostic JSON; the DebuggerDisplay attribute shows this text in the
    /// debugger.
    /// </summary>
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Each tag is (field number << 3) | 2, the length-delimited wire type: field 1 gives 10,
        // field 2 gives 18, and so on up to field 13, which gives 106. Fields are emitted in
        // ascending field-number order.
        WriteField(ref output, 10, EntryId);
        WriteField(ref output, 18, EntryType);
        WriteField(ref output, 26, CreatedAt);
        WriteField(ref output, 34, Description);
        WriteField(ref output, 42, Amount);
        WriteField(ref output, 50, BalanceAfter);
        WriteField(ref output, 58, TransactionType);
        WriteField(ref output, 66, TransactionStatus);
        WriteField(ref output, 74, OrderId);
        WriteField(ref output, 82, SymbolId);
        WriteField(ref output, 90, EventType);
        WriteField(ref output, 98, Commission);
        WriteField(ref output, 106, Swap);
        // Unknown fields are written last, after all known fields.
        _unknownFields?.WriteTo(ref output);
    }

    // Writes a string field only when it is not empty.
    private static void WriteField(ref WriteContext output, byte tag, string value)
    {
        // An empty string is skipped, so a default-valued field takes no bytes; a reader then sees
        // the field as absent and keeps its empty default.
        if (value.Length == 0) return;
        // Every tag used here is below 128, so it is written as the single byte passed in.
        output.WriteRawTag(tag);
        output.WriteString(value);
    }

    public int CalculateSize()
    {
        int size = 0;
        // Must visit the same fields with the same empty rule as InternalWriteTo; otherwise the
        // computed size and the written bytes disagree.
        size += FieldSize(EntryId);
        size += FieldSize(EntryType);
        size += FieldSize(CreatedAt);
        size += FieldSize(Description);
        size += FieldSize(Amount);
        size += FieldSize(BalanceAfter);
        size += FieldSize(TransactionType);
        size += FieldSize(TransactionStatus);
        size += FieldSize(OrderId);
        size += FieldSize(SymbolId);
        size += FieldSize(EventType);
        size += FieldSize(Commission);
        size += FieldSize(Swap);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    // Size of a non-empty string field including its one-byte tag.
    private static int FieldSize(string value) =>
        value.Length == 0 ? 0 : 1 + CodedOutputStream.ComputeStringSize(value);

    public void MergeFrom(JournalRow other)
    {
        if (other == null) return;
        // Non-empty values from other overwrite this row's values field by field; empty ones leave
        // the current value, so a merge can never blank out a field.
        if (other.EntryId.Length != 0) EntryId = other.EntryId;
        if (other.EntryType.Length != 0) EntryType = other.EntryType;
        if (other.CreatedAt.Length != 0) CreatedAt = other.CreatedAt;
        if (other.Description.Length != 0) Description = other.Description;
        if (other.Amount.Length != 0) Amount = other.Amount;
        if (other.BalanceAfter.Length != 0) BalanceAfter = other.BalanceAfter;
        if (other.TransactionType.Length != 0) TransactionType = other.TransactionType;
        if (other.TransactionStatus.Length != 0) TransactionStatus = other.TransactionStatus;
        if (other.OrderId.Length != 0) OrderId = other.OrderId;
        if (other.SymbolId.Length != 0) SymbolId = other.SymbolId;
        if (other.EventType.Length != 0) EventType = other.EventType;
        if (other.Commission.Length != 0) Commission = other.Commission;
        if (other.Swap.Length != 0) Swap = other.Swap;
        // Unknown fields from both messages are combined rather than replaced.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // The loop ends at tag 0, which ReadTag returns at the end of the data.
        while ((tag = input.ReadTag()) != 0u)
        {
            // End of an enclosing group.
            if ((tag & 7u) == 4u) return;

            switch (tag)
            {
                // A later occurrence of the same tag overwrites an earlier one, so if a field
                // appears twice, the last value wins.
                case 10: EntryId = input.ReadString(); break;
                case 18: EntryType = input.ReadString(); break;
                case 26: CreatedAt = input.ReadString(); break;
                case 34: Description = input.ReadString(); break;
                case 42: Amount = input.ReadString(); break;
                case 50: BalanceAfter = input.ReadString(); break;
                case 58: TransactionType = input.ReadString(); break;
                case 66: TransactionStatus = input.ReadString(); break;
                case 74: OrderId = input.ReadString(); break;
                case 82: SymbolId = input.ReadString(); break;
                case 90: EventType = input.ReadString(); break;
                case 98: Commission = input.ReadString(); break;
                case 106: Swap = input.ReadString(); break;
                // Unexpected tags, including a known field number sent with another wire type, go
                // into _unknownFields and are written back out by InternalWriteTo.
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
