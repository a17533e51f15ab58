using Google.Protobuf;
using Google.Protobuf.Reflection;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

#nullable disable
namespace Sylerex.Desktop.V1;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class SymbolExposure : 
  IMessage<SymbolExposure>,
  IMessage,
  IEquatable<SymbolExposure>,
  IDeepCloneable<SymbolExposure>,
  IBufferMessage
{
  private UnknownFieldSet _unknownFields;
  private static readonly MessageParser<SymbolExposure> _parser = new MessageParser<SymbolExposure>((Func<SymbolExposure>) (() => new SymbolExposure()));
  public const int SymbolIdFieldNumber = 1;
  public const int PositionCountFieldNumber = 2;
  public const int LongVolumeFieldNumber = 3;
  public const int ShortVolumeFieldNumber = 4;
  public const int NetVolumeFieldNumber = 5;
  public const int AverageLongPriceFieldNumber = 6;
  public const int AverageShortPriceFieldNumber = 7;
  public const int BreakevenPriceFieldNumber = 8;
  public const int BreakevenIncludesCostsFieldNumber = 9;
  public const int UnrealizedPnlFieldNumber = 10;
  private string symbolId_ = "";
  private int positionCount_;
  private string longVolume_ = "";
  private string shortVolume_ = "";
  private string netVolume_ = "";
  private string averageLongPrice_ = "";
  private string averageShortPrice_ = "";
  private string breakevenPrice_ = "";
  private bool breakevenIncludesCosts_;
  private string unrealizedPnl_ = "";

  #nullable disable
  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public static MessageParser<SymbolExposure> Parser => SymbolExposure._parser;

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public static MessageDescriptor Descriptor
  {
    get
    {
      return CoreReflection.Descriptor.MessageTypes[63];
    }
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  MessageDescriptor IMessage.Descriptor => SymbolExposure.Descriptor;

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public SymbolExposure()
  {
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public SymbolExposure(SymbolExposure other)
    : this()
  {
    this.symbolId_ = other.symbolId_;
    this.positionCount_ = other.positionCount_;
    this.longVolume_ = other.longVolume_;
    this.shortVolume_ = other.shortVolume_;
    this.netVolume_ = other.netVolume_;
    this.averageLongPrice_ = other.averageLongPrice_;
    this.averageShortPrice_ = other.averageShortPrice_;
    this.breakevenPrice_ = other.breakevenPrice_;
    this.breakevenIncludesCosts_ = other.breakevenIncludesCosts_;
    this.unrealizedPnl_ = other.unrealizedPnl_;
    this._unknownFields = UnknownFieldSet.Clone(other._unknownFields);
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public SymbolExposure Clone() => new SymbolExposure(this);

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public string SymbolId
  {
    get => this.symbolId_;
    set => this.symbolId_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public int PositionCount
  {
    get => this.positionCount_;
    set => this.positionCount_ = value;
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public string LongVolume
  {
    get => this.longVolume_;
    set => this.longVolume_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public string ShortVolume
  {
    get => this.shortVolume_;
    set => this.shortVolume_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public string NetVolume
  {
    get => this.netVolume_;
    set => this.netVolume_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public string AverageLongPrice
  {
    get => this.averageLongPrice_;
    set => this.averageLongPrice_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public string AverageShortPrice
  {
    get => this.averageShortPrice_;
    set => this.averageShortPrice_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public string BreakevenPrice
  {
    get => this.breakevenPrice_;
    set => this.breakevenPrice_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public bool BreakevenIncludesCosts
  {
    get => this.breakevenIncludesCosts_;
    set => this.breakevenIncludesCosts_ = value;
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public string UnrealizedPnl
  {
    get => this.unrealizedPnl_;
    set => this.unrealizedPnl_ = ProtoPreconditions.CheckNotNull<string>(value, nameof (value));
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public override bool Equals(object other) => this.Equals(other as SymbolExposure);

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public bool Equals(SymbolExposure other)
  {
    if (other == null)
      return false;
    if (other == this)
      return true;
    if (this.SymbolId != other.SymbolId)
      return false;
    if (this.PositionCount != other.PositionCount)
      return false;
    if (this.LongVolume != other.LongVolume)
      return false;
    if (this.ShortVolume != other.ShortVolume)
      return false;
    if (this.NetVolume != other.NetVolume)
      return false;
    if (this.AverageLongPrice != other.AverageLongPrice)
      return false;
    if (this.AverageShortPrice != other.AverageShortPrice)
      return false;
    if (this.BreakevenPrice != other.BreakevenPrice)
      return false;
    if (this.BreakevenIncludesCosts != other.BreakevenIncludesCosts)
      return false;
    if (this.UnrealizedPnl != other.UnrealizedPnl)
      return false;
    return object.Equals((object) this._unknownFields, (object) other._unknownFields);
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public override int GetHashCode()
  {
    int hashCode = 1;
    if (this.SymbolId.Length != 0)
      hashCode ^= this.SymbolId.GetHashCode();
    if (this.PositionCount != 0)
      hashCode ^= this.PositionCount.GetHashCode();
    if (this.LongVolume.Length != 0)
      hashCode ^= this.LongVolume.GetHashCode();
    if (this.ShortVolume.Length != 0)
      hashCode ^= this.ShortVolume.GetHashCode();
    if (this.NetVolume.Length != 0)
      hashCode ^= this.NetVolume.GetHashCode();
    if (this.AverageLongPrice.Length != 0)
      hashCode ^= this.AverageLongPrice.GetHashCode();
    if (this.AverageShortPrice.Length != 0)
      hashCode ^= this.AverageShortPrice.GetHashCode();
    if (this.BreakevenPrice.Length != 0)
      hashCode ^= this.BreakevenPrice.GetHashCode();
    if (this.BreakevenIncludesCosts)
      hashCode ^= this.BreakevenIncludesCosts.GetHashCode();
    if (this.UnrealizedPnl.Length != 0)
      hashCode ^= this.UnrealizedPnl.GetHashCode();
    if (this._unknownFields != null)
      hashCode ^= this._unknownFields.GetHashCode();
    return hashCode;
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public override string ToString()
  {
    return JsonFormatter.ToDiagnosticString((IMessage) this);
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public void WriteTo(CodedOutputStream output)
  {
    output.WriteRawMessage((IMessage) this);
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  void IBufferMessage.InternalWriteTo(ref WriteContext output)
  {
    if (this.SymbolId.Length != 0)
    {
      output.WriteRawTag((byte) 10);
      output.WriteString(this.SymbolId);
    }
    if (this.PositionCount != 0)
    {
      output.WriteRawTag((byte) 16);
      output.WriteInt32(this.PositionCount);
    }
    if (this.LongVolume.Length != 0)
    {
      output.WriteRawTag((byte) 26);
      output.WriteString(this.LongVolume);
    }
    if (this.ShortVolume.Length != 0)
    {
      output.WriteRawTag((byte) 34);
      output.WriteString(this.ShortVolume);
    }
    if (this.NetVolume.Length != 0)
    {
      output.WriteRawTag((byte) 42);
      output.WriteString(this.NetVolume);
    }
    if (this.AverageLongPrice.Length != 0)
    {
      output.WriteRawTag((byte) 50);
      output.WriteString(this.AverageLongPrice);
    }
    if (this.AverageShortPrice.Length != 0)
    {
      output.WriteRawTag((byte) 58);
      output.WriteString(this.AverageShortPrice);
    }
    if (this.BreakevenPrice.Length != 0)
    {
      output.WriteRawTag((byte) 66);
      output.WriteString(this.BreakevenPrice);
    }
    if (this.BreakevenIncludesCosts)
    {
      output.WriteRawTag((byte) 72);
      output.WriteBool(this.BreakevenIncludesCosts);
    }
    if (this.UnrealizedPnl.Length != 0)
    {
      output.WriteRawTag((byte) 82);
      output.WriteString(this.UnrealizedPnl);
    }
    if (this._unknownFields == null)
      return;
    this._unknownFields.WriteTo(ref output);
  }

  [GeneratedCode("protoc", null)]
  [DebuggerNonUserCode]
  public int CalculateSize()
  {
    int size = 0;
    if (this.SymbolId.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.SymbolId);
    if (this.PositionCount != 0)
      size += 1 + CodedOutputStream.ComputeInt32Size(this.PositionCount);
    if (this.LongVolume.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.LongVolume);
    if (this.ShortVolume.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.ShortVolume);
    if (this.NetVolume.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.NetVolume);
    if (this.AverageLongPrice.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.AverageLongPrice);
    if (this.AverageShortPrice.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.AverageShortPrice);
    if (this.BreakevenPrice.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.BreakevenPrice);
    if (this.BreakevenIncludesCosts)
      size += 2;
    if (this.UnrealizedPnl.Length != 0)
      size += 1 + CodedOutputStream.ComputeStringSize(this.UnrealizedPnl);
    if (this._unknownFields != null)
      size += this._unknownFields.CalculateSize();
    return size;
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public void MergeFrom(SymbolExposure other)
  {
    if (other == null)
      return;
    if (other.SymbolId.Length != 0)
      this.SymbolId = other.SymbolId;
    if (other.PositionCount != 0)
      this.PositionCount = other.PositionCount;
    if (other.LongVolume.Length != 0)
      this.LongVolume = other.LongVolume;
    if (other.ShortVolume.Length != 0)
      this.ShortVolume = other.ShortVolume;
    if (other.NetVolume.Length != 0)
      this.NetVolume = other.NetVolume;
    if (other.AverageLongPrice.Length != 0)
      this.AverageLongPrice = other.AverageLongPrice;
    if (other.AverageShortPrice.Length != 0)
      this.AverageShortPrice = other.AverageShortPrice;
    if (other.BreakevenPrice.Length != 0)
      this.BreakevenPrice = other.BreakevenPrice;
    if (other.BreakevenIncludesCosts)
      this.BreakevenIncludesCosts = other.BreakevenIncludesCosts;
    if (other.UnrealizedPnl.Length != 0)
      this.UnrealizedPnl = other.UnrealizedPnl;
    this._unknownFields = UnknownFieldSet.MergeFrom(this._unknownFields, other._unknownFields);
  }

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  public void MergeFrom(CodedInputStream input) => input.ReadRawMessage((IMessage) this);

  [DebuggerNonUserCode]
  [GeneratedCode("protoc", null)]
  void IBufferMessage.InternalMergeFrom(ref ParseContext input)
  {
    uint num;
    while ((num = input.ReadTag()) != 0U)
    {
      if (((int) num & 7) == 4)
        break;
      switch (num)
      {
        case 10:
          this.SymbolId = input.ReadString();
          continue;
        case 16:
          this.PositionCount = input.ReadInt32();
          continue;
        case 26:
          this.LongVolume = input.ReadString();
          continue;
        case 34:
          this.ShortVolume = input.ReadString();
          continue;
        case 42:
          this.NetVolume = input.ReadString();
          continue;
        case 50:
          this.AverageLongPrice = input.ReadString();
          continue;
        case 58:
          this.AverageShortPrice = input.ReadString();
          continue;
        case 66:
          this.BreakevenPrice = input.ReadString();
          continue;
        case 72:
          this.BreakevenIncludesCosts = input.ReadBool();
          continue;
        case 82:
          this.UnrealizedPnl = input.ReadString();
          continue;
        default:
          this._unknownFields = UnknownFieldSet.MergeFieldFrom(this._unknownFields, ref input);
          continue;
      }
    }
  }
}
