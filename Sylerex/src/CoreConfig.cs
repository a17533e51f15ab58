/*
 * A configuration message with four string settings and one boolean flag that can be copied,
 * compared, hashed, printed and converted to and from the Protocol Buffers binary format. Parsing
 * runs from Parser or MergeFrom(CodedInputStream) into InternalMergeFrom, and writing runs from
 * WriteTo into InternalWriteTo. CalculateSize must report exactly the bytes InternalWriteTo emits.
 * Empty strings and false are defaults: they are neither written nor merged. Tags this type does
 * not recognise are kept in _unknownFields and written back out.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Sylerex {
namespace Desktop {
namespace  V1 {
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class CoreConfig : pb::IMessage<CoreConfig>
    , pb::IBufferMessage
{
    /// <summary>
    /// Each parse gets a fresh empty instance from this factory and then fills it through
    /// MergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<CoreConfig> _parser = new pb::MessageParser<CoreConfig>(() => new CoreConfig());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged, which is why each use is
    /// null-checked.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<CoreConfig> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Takes the first message type in CoreReflection's descriptor, so this index must match this
      // message's position there.
      get { return global::Sylerex.Desktop.V1.CoreReflection.Descriptor.MessageTypes[0]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public CoreConfig() {
    }

    public CoreConfig(CoreConfig other) : this() {
      brokerRegistryUrl_ = other.brokerRegistryUrl_;
      appVersion_ = other.appVersion_;
      platform_ = other.platform_;
      recordedTapeMode_ = other.recordedTapeMode_;
      cacheDir_ = other.cacheDir_;
      // The unknown-field set is cloned rather than shared, so changing the copy's unknown data
      // leaves the original untouched.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public CoreConfig Clone() {
      return new CoreConfig(this);
    }

    /// <summary>Field number for the "broker_registry_url" field.</summary>
    public const int BrokerRegistryUrlFieldNumber = 1;
    private string brokerRegistryUrl_ = "";
    public string BrokerRegistryUrl {
      get { return brokerRegistryUrl_; }
      set {
        // Null is rejected here, so the string fields are never null and the Length checks
        // elsewhere cannot throw.
        brokerRegistryUrl_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "app_version" field.</summary>
    public const int AppVersionFieldNumber = 2;
    private string appVersion_ = "";
    public string AppVersion {
      get { return appVersion_; }
      set {
        appVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "platform" field.</summary>
    public const int PlatformFieldNumber = 3;
    private string platform_ = "";
    public string Platform {
      get { return platform_; }
      set {
        platform_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "recorded_tape_mode" field.</summary>
    public const int RecordedTapeModeFieldNumber = 4;
    private bool recordedTapeMode_;
    public bool RecordedTapeMode {
      get { return recordedTapeMode_; }
      set {
        recordedTapeMode_ = value;
      }
    }

    /// <summary>Field number for the "cache_dir" field.</summary>
    public const int CacheDirFieldNumber = 5;
    private string cacheDir_ = "";
    public string CacheDir {
      get { return cacheDir_; }
      set {
        cacheDir_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public override bool Equals(object other) {
      return Equals(other as CoreConfig);
    }

    /// <summary>
    /// Unknown fields take part too, so two messages with equal known fields but different
    /// unrecognised data are not equal.
    /// </summary>
    public bool Equals(CoreConfig other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (BrokerRegistryUrl != other.BrokerRegistryUrl) return false;
      if (AppVersion != other.AppVersion) return false;
      if (Platform != other.Platform) return false;
      if (RecordedTapeMode != other.RecordedTapeMode) return false;
      if (CacheDir != other.CacheDir) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      // Fields holding defaults add nothing, so a message with every field at its default hashes
      // to 1, consistent with Equals.
      int hash = 1;
      if (BrokerRegistryUrl.Length != 0) hash ^= BrokerRegistryUrl.GetHashCode();
      if (AppVersion.Length != 0) hash ^= AppVersion.GetHashCode();
      if (Platform.Length != 0) hash ^= Platform.GetHashCode();
      if (RecordedTapeMode != false) hash ^= RecordedTapeMode.GetHashCode();
      if (CacheDir.Length != 0) hash ^= CacheDir.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Each tag is the field number shifted left three bits, ORed with the wire type. For example,
    /// 10 = (1&lt;&lt;3)|2 for a length-delimited string, and 32 = (4&lt;&lt;3)|0 for a varint
    /// bool. A message with every field at its default and no unknown fields writes nothing.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (BrokerRegistryUrl.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(BrokerRegistryUrl);
      }
      if (AppVersion.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(AppVersion);
      }
      if (Platform.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Platform);
      }
      if (RecordedTapeMode != false) {
        output.WriteRawTag(32);
        output.WriteBool(RecordedTapeMode);
      }
      if (CacheDir.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(CacheDir);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (BrokerRegistryUrl.Length != 0) {
        // All field numbers are below 16, so each tag takes one byte, added to the string's length
        // prefix plus its UTF-8 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(BrokerRegistryUrl);
      }
      if (AppVersion.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AppVersion);
      }
      if (Platform.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Platform);
      }
      if (RecordedTapeMode != false) {
        // One tag byte plus one varint byte for the bool.
        size += 1 + 1;
      }
      if (CacheDir.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CacheDir);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Only non-default values overwrite, so merging can never reset a field back to empty or
    /// false.
    /// </summary>
    public void MergeFrom(CoreConfig other) {
      if (other == null) {
        return;
      }
      if (other.BrokerRegistryUrl.Length != 0) {
        BrokerRegistryUrl = other.BrokerRegistryUrl;
      }
      if (other.AppVersion.Length != 0) {
        AppVersion = other.AppVersion;
      }
      if (other.Platform.Length != 0) {
        Platform = other.Platform;
      }
      if (other.RecordedTapeMode != false) {
        RecordedTapeMode = other.RecordedTapeMode;
      }
      if (other.CacheDir.Length != 0) {
        CacheDir = other.CacheDir;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // A tag of 0 means the input is exhausted and ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 ends a group. Returning leaves that tag for whoever is parsing the enclosing
      // group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // The switch matches whole tags, so a known field number with an unexpected wire type
            // also lands here. For example, tag 8 (field 1 as a varint) is stored as unknown data.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a field occurs more than once, the last value read wins.
            BrokerRegistryUrl = input.ReadString();
            break;
          }
          case 18: {
            AppVersion = input.ReadString();
            break;
          }
          case 26: {
            Platform = input.ReadString();
            break;
          }
          case 32: {
            RecordedTapeMode = input.ReadBool();
            break;
          }
          case 42: {
            CacheDir = input.ReadString();
            break;
          }
        }
      }
    }
  }
}
}
}
