/*
 * Holds one replay frame as a message of eleven fields with their field-number constants, and
 * supports copying, equality, hashing, diagnostic text and the binary wire format. Encoding runs
 * from WriteTo into InternalWriteTo, and CalculateSize must give the byte count that the same
 * rules produce. Decoding runs from MergeFrom(CodedInputStream) into InternalMergeFrom, which
 * dispatches on each tag. Zero, empty and false values count as absent throughout, so writing,
 * hashing and merging all skip them. Fields this class does not know are kept in _unknownFields
 * and written back out, so they survive a read and write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Sylerex.Desktop.V1 {
  #region Messages
  /// <summary>
  /// Implementing IBufferMessage lets the library's reader and writer call InternalMergeFrom and
  /// InternalWriteTo directly.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class BarReplayFrame : pb::IMessage<BarReplayFrame>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared by all callers; its factory builds an empty frame that parsing then fills through
    /// MergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<BarReplayFrame> _parser = new pb::MessageParser<BarReplayFrame>(() => new BarReplayFrame());
    /// <summary>
    /// Holds wire fields that match no case in InternalMergeFrom; it stays null until one is seen,
    /// and every method here treats null as an empty set.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<BarReplayFrame> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this message's descriptor by a fixed position in the file-level reflection data,
      // so the index must match this message's place in that list.
      get { return global::Sylerex.Desktop.V1.CoreReflection.Descriptor.MessageTypes[100]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public BarReplayFrame() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public BarReplayFrame(BarReplayFrame other) : this() {
      // Strings and numbers are immutable or plain values and can be assigned directly; only
      // Series and the unknown fields need their own copy calls.
      replayId_ = other.replayId_;
      status_ = other.status_;
      message_ = other.message_;
      // Calls Series' own Clone rather than sharing the reference, and a null Series stays null.
      series_ = other.series_ != null ? other.series_.Clone() : null;
      asOfUnixMs_ = other.asOfUnixMs_;
      availableFromUnixMs_ = other.availableFromUnixMs_;
      availableToUnixMs_ = other.availableToUnixMs_;
      revealedBars_ = other.revealedBars_;
      totalBars_ = other.totalBars_;
      playing_ = other.playing_;
      intervalMs_ = other.intervalMs_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public BarReplayFrame Clone() {
      // Goes through the copy constructor, so a clone never shares its Series object with the
      // source.
      return new BarReplayFrame(this);
    }

    /// <summary>Field number for the "replay_id" field.</summary>
    public const int ReplayIdFieldNumber = 1;
    /// <summary>
    /// Starts empty rather than null, and the setter keeps it non-null, so hashing, writing and
    /// merging can read Length without a null check.
    /// </summary>
    private string replayId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ReplayId {
      get { return replayId_; }
      set {
        // Throws on null instead of storing it; assign an empty string to clear the field.
        replayId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "status" field.</summary>
    public const int StatusFieldNumber = 2;
    private string status_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Status {
      get { return status_; }
      set {
        status_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "message" field.</summary>
    public const int MessageFieldNumber = 3;
    private string message_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Message {
      get { return message_; }
      set {
        message_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "series" field.</summary>
    public const int SeriesFieldNumber = 4;
    /// <summary>
    /// Null means no series is present; unlike the string setters, this setter accepts null, and
    /// WriteTo, CalculateSize and GetHashCode test for null.
    /// </summary>
    private global::Sylerex.Desktop.V1.BarSeriesChanged series_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Sylerex.Desktop.V1.BarSeriesChanged Series {
      get { return series_; }
      set {
        series_ = value;
      }
    }

    /// <summary>Field number for the "as_of_unix_ms" field.</summary>
    public const int AsOfUnixMsFieldNumber = 5;
    /// <summary>
    /// A signed count of milliseconds; zero is the default and is not written, so a zero time
    /// cannot be told apart from an unset one.
    /// </summary>
    private long asOfUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long AsOfUnixMs {
      get { return asOfUnixMs_; }
      set {
        asOfUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "available_from_unix_ms" field.</summary>
    public const int AvailableFromUnixMsFieldNumber = 6;
    private long availableFromUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long AvailableFromUnixMs {
      get { return availableFromUnixMs_; }
      set {
        availableFromUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "available_to_unix_ms" field.</summary>
    public const int AvailableToUnixMsFieldNumber = 7;
    /// <summary>
    /// Nothing here checks that the available range is ordered; the frame stores whatever values it
    /// is given.
    /// </summary>
    private long availableToUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long AvailableToUnixMs {
      get { return availableToUnixMs_; }
      set {
        availableToUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "revealed_bars" field.</summary>
    public const int RevealedBarsFieldNumber = 8;
    /// <summary>
    /// Nothing here ties this count to TotalBars; both are carried as given, for example 40
    /// revealed of 120 total.
    /// </summary>
    private uint revealedBars_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint RevealedBars {
      get { return revealedBars_; }
      set {
        revealedBars_ = value;
      }
    }

    /// <summary>Field number for the "total_bars" field.</summary>
    public const int TotalBarsFieldNumber = 9;
    private uint totalBars_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint TotalBars {
      get { return totalBars_; }
      set {
        totalBars_ = value;
      }
    }

    /// <summary>Field number for the "playing" field.</summary>
    public const int PlayingFieldNumber = 10;
    /// <summary>
    /// False is the default, so a paused frame writes no bytes for this field.
    /// </summary>
    private bool playing_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Playing {
      get { return playing_; }
      set {
        playing_ = value;
      }
    }

    /// <summary>Field number for the "interval_ms" field.</summary>
    public const int IntervalMsFieldNumber = 11;
    private uint intervalMs_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint IntervalMs {
      get { return intervalMs_; }
      set {
        intervalMs_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns a non-frame argument into null, which the typed overload then rejects.
      return Equals(other as BarReplayFrame);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(BarReplayFrame other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String == is an ordinal comparison, so values that differ only in case are unequal.
      if (ReplayId != other.ReplayId) return false;
      if (Status != other.Status) return false;
      if (Message != other.Message) return false;
      // object.Equals treats two null series as equal and otherwise defers to the series' own
      // Equals.
      if (!object.Equals(Series, other.Series)) return false;
      if (AsOfUnixMs != other.AsOfUnixMs) return false;
      if (AvailableFromUnixMs != other.AvailableFromUnixMs) return false;
      if (AvailableToUnixMs != other.AvailableToUnixMs) return false;
      if (RevealedBars != other.RevealedBars) return false;
      if (TotalBars != other.TotalBars) return false;
      if (Playing != other.Playing) return false;
      if (IntervalMs != other.IntervalMs) return false;
      // Unknown fields count too, so two frames with the same known fields but different
      // unrecognised data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // XORs the hash of each non-default field into a seed of 1; default fields add nothing,
      // which stays consistent with Equals because frames that are equal have the same non-default
      // fields.
      int hash = 1;
      if (ReplayId.Length != 0) hash ^= ReplayId.GetHashCode();
      if (Status.Length != 0) hash ^= Status.GetHashCode();
      if (Message.Length != 0) hash ^= Message.GetHashCode();
      if (series_ != null) hash ^= Series.GetHashCode();
      if (AsOfUnixMs != 0L) hash ^= AsOfUnixMs.GetHashCode();
      if (AvailableFromUnixMs != 0L) hash ^= AvailableFromUnixMs.GetHashCode();
      if (AvailableToUnixMs != 0L) hash ^= AvailableToUnixMs.GetHashCode();
      if (RevealedBars != 0) hash ^= RevealedBars.GetHashCode();
      if (TotalBars != 0) hash ^= TotalBars.GetHashCode();
      if (Playing != false) hash ^= Playing.GetHashCode();
      if (IntervalMs != 0) hash ^= IntervalMs.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the stream to the library, which reaches InternalWriteTo below through
      // IBufferMessage.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields go out in ascending field-number order, each as a one-byte tag (field number
      // shifted left three bits, ORed with the wire type) and then the value; for example,
      // replay_id gives 1<<3|2 = 10 and as_of_unix_ms gives 5<<3|0 = 40.
      if (ReplayId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ReplayId);
      }
      if (Status.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Status);
      }
      if (Message.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Message);
      }
      if (series_ != null) {
        // The series is written with a length prefix, so a non-null but empty series still writes
        // its tag and a zero length, and its presence survives the trip.
        output.WriteRawTag(34);
        output.WriteMessage(Series);
      }
      if (AsOfUnixMs != 0L) {
        output.WriteRawTag(40);
        output.WriteInt64(AsOfUnixMs);
      }
      if (AvailableFromUnixMs != 0L) {
        output.WriteRawTag(48);
        output.WriteInt64(AvailableFromUnixMs);
      }
      if (AvailableToUnixMs != 0L) {
        output.WriteRawTag(56);
        output.WriteInt64(AvailableToUnixMs);
      }
      if (RevealedBars != 0) {
        output.WriteRawTag(64);
        output.WriteUInt32(RevealedBars);
      }
      if (TotalBars != 0) {
        output.WriteRawTag(72);
        output.WriteUInt32(TotalBars);
      }
      if (Playing != false) {
        output.WriteRawTag(80);
        output.WriteBool(Playing);
      }
      if (IntervalMs != 0) {
        output.WriteRawTag(88);
        output.WriteUInt32(IntervalMs);
      }
      if (_unknownFields != null) {
        // Unknown fields go last, after all known fields.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must count exactly the bytes that InternalWriteTo emits; each field adds 1 for its tag
      // because every field number here is at most 15 and fits in one tag byte.
      int size = 0;
      if (ReplayId.Length != 0) {
        // ComputeStringSize counts the length prefix as well as the UTF-8 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ReplayId);
      }
      if (Status.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Status);
      }
      if (Message.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Message);
      }
      if (series_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Series);
      }
      if (AsOfUnixMs != 0L) {
        // A negative int64 is varint-encoded in ten bytes, so a negative time costs 1 + 10 = 11
        // bytes.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(AsOfUnixMs);
      }
      if (AvailableFromUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(AvailableFromUnixMs);
      }
      if (AvailableToUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(AvailableToUnixMs);
      }
      if (RevealedBars != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(RevealedBars);
      }
      if (TotalBars != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(TotalBars);
      }
      if (Playing != false) {
        // A bool takes one tag byte and one value byte, so no size call is needed.
        size += 1 + 1;
      }
      if (IntervalMs != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(IntervalMs);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(BarReplayFrame other) {
      // A null source is ignored and leaves this frame unchanged.
      if (other == null) {
        return;
      }
      // Only non-default values overwrite, so a merge cannot reset a field; merging a frame with
      // Playing false into one with Playing true leaves it true.
      if (other.ReplayId.Length != 0) {
        ReplayId = other.ReplayId;
      }
      if (other.Status.Length != 0) {
        Status = other.Status;
      }
      if (other.Message.Length != 0) {
        Message = other.Message;
      }
      // The series is merged into the existing object instead of being replaced, so an object
      // assigned through the Series setter is changed in place; an empty one is created first if
      // this frame has none.
      if (other.series_ != null) {
        if (series_ == null) {
          Series = new global::Sylerex.Desktop.V1.BarSeriesChanged();
        }
        Series.MergeFrom(other.Series);
      }
      if (other.AsOfUnixMs != 0L) {
        AsOfUnixMs = other.AsOfUnixMs;
      }
      if (other.AvailableFromUnixMs != 0L) {
        AvailableFromUnixMs = other.AvailableFromUnixMs;
      }
      if (other.AvailableToUnixMs != 0L) {
        AvailableToUnixMs = other.AvailableToUnixMs;
      }
      if (other.RevealedBars != 0) {
        RevealedBars = other.RevealedBars;
      }
      if (other.TotalBars != 0) {
        TotalBars = other.TotalBars;
      }
      if (other.Playing != false) {
        Playing = other.Playing;
      }
      if (other.IntervalMs != 0) {
        IntervalMs = other.IntervalMs;
      }
      // Unknown fields from both frames are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Hands the stream to the library, which reaches InternalMergeFrom below through
      // IBufferMessage.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // The low three bits of a tag are the wire type, and 4 marks the end of a group.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        // Each case value combines a field number and a wire type, so a known field sent with a
        // different wire type misses its case and is stored as unknown.
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A field that appears more than once is overwritten, so its last occurrence wins.
            ReplayId = input.ReadString();
            break;
          }
          case 18: {
            Status = input.ReadString();
            break;
          }
          case 26: {
            Message = input.ReadString();
            break;
          }
          case 34: {
            // Repeated series entries are merged into one object rather than replacing each other.
            if (series_ == null) {
              Series = new global::Sylerex.Desktop.V1.BarSeriesChanged();
            }
            input.ReadMessage(Series);
            break;
          }
          case 40: {
            // Read as a varint and sign-extended into the long, matching WriteInt64 on the writing
            // side.
            AsOfUnixMs = input.ReadInt64();
            break;
          }
          case 48: {
            AvailableFromUnixMs = input.ReadInt64();
            break;
          }
          case 56: {
            AvailableToUnixMs = input.ReadInt64();
            break;
          }
          case 64: {
            // ReadUInt32 keeps the low 32 bits of the varint, matching WriteUInt32 on the writing
            // side.
            RevealedBars = input.ReadUInt32();
            break;
          }
          case 72: {
            TotalBars = input.ReadUInt32();
            break;
          }
          case 80: {
            // Any non-zero varint reads as true.
            Playing = input.ReadBool();
            break;
          }
          case 88: {
            IntervalMs = input.ReadUInt32();
            break;
          }
        }
      }
    }
  }

  #endregion
}

#endregion Designer generated code
