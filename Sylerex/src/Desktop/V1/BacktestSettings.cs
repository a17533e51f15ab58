/*
 * Holds one set of backtest settings as a protobuf message: a symbol id and timeframe, a time
 * range in Unix milliseconds, spread, slippage, commission, capital and order-sizing options, and
 * a bar limit. Values come in through the property setters, through MergeFrom from another
 * instance, or by parsing wire bytes with Parser or MergeFrom(CodedInputStream), which passes
 * control to InternalMergeFrom. They go out through WriteTo, which passes control to
 * InternalWriteTo, and CalculateSize returns the byte count that write will produce. Every field
 * follows proto3 default rules: an empty string, zero or false is never written, never merged from
 * another instance and never hashed, so a default value and an absent field cannot be told apart.
 * Tags that have no property here are kept in _unknownFields and written back out, so they survive
 * a read followed by a rewrite.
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
  /// The debugger shows each instance as its ToString text, which is the JSON diagnostic form, with
  /// no surrounding quotes because of the nq specifier.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class BacktestSettings : pb::IMessage<BacktestSettings>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser for the type. Its factory makes a fresh empty instance for every parse,
    /// and the parser then fills it through MergeFrom, so parsed messages never share state with
    /// each other.
    /// </summary>
    private static readonly pb::MessageParser<BacktestSettings> _parser = new pb::MessageParser<BacktestSettings>(() => new BacktestSettings());
    /// <summary>
    /// Stays null until a tag that has no case in InternalMergeFrom is read, or until another
    /// instance's unknown fields are merged in. Every method that touches it checks for null first
    /// or goes through an UnknownFieldSet helper.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<BacktestSettings> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Looks the descriptor up by its position in the list of message types, so this index must
      // match where the message sits in that descriptor's message order.
      get { return global::Sylerex.Desktop.V1.CoreReflection.Descriptor.MessageTypes[101]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // Returns the same static descriptor through the interface, so reflection done on an
      // instance and reflection done on the type see the same metadata.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public BacktestSettings() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public BacktestSettings(BacktestSettings other) : this() {
      symbolId_ = other.symbolId_;
      timeframe_ = other.timeframe_;
      fromUnixMs_ = other.fromUnixMs_;
      toUnixMs_ = other.toUnixMs_;
      mode_ = other.mode_;
      intrabarRule_ = other.intrabarRule_;
      spreadMode_ = other.spreadMode_;
      spread_ = other.spread_;
      spreadMin_ = other.spreadMin_;
      spreadMax_ = other.spreadMax_;
      spreadSeed_ = other.spreadSeed_;
      slippageTicks_ = other.slippageTicks_;
      commissionType_ = other.commissionType_;
      commissionValue_ = other.commissionValue_;
      initialCapital_ = other.initialCapital_;
      accountCurrency_ = other.accountCurrency_;
      processOrdersOnClose_ = other.processOrdersOnClose_;
      pyramiding_ = other.pyramiding_;
      closeEntriesRule_ = other.closeEntriesRule_;
      defaultQtyType_ = other.defaultQtyType_;
      defaultQtyValue_ = other.defaultQtyValue_;
      fillLimitsAssumptionTicks_ = other.fillLimitsAssumptionTicks_;
      maxBars_ = other.maxBars_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public BacktestSettings Clone() {
      // One call to the copy constructor is enough for a full copy, because every field is a
      // scalar, a string or the cloned unknown-field set.
      return new BacktestSettings(this);
    }

    /// <summary>Field number for the "symbol_id" field.</summary>
    public const int SymbolIdFieldNumber = 1;
    /// <summary>
    /// Starts as "" rather than null, and the setter keeps it non-null. GetHashCode,
    /// InternalWriteTo, CalculateSize and MergeFrom all read .Length without a null check and
    /// depend on this.
    /// </summary>
    private string symbolId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SymbolId {
      get { return symbolId_; }
      set {
        // CheckNotNull throws ArgumentNullException when given null. To clear the field, assign
        // "", which is the default and is then left out of the output.
        symbolId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "timeframe" field.</summary>
    public const int TimeframeFieldNumber = 2;
    private string timeframe_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Timeframe {
      get { return timeframe_; }
      set {
        timeframe_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "from_unix_ms" field.</summary>
    public const int FromUnixMsFieldNumber = 3;
    /// <summary>
    /// Signed 64-bit, so values before the epoch are allowed. On the wire a negative int64 always
    /// takes ten varint bytes. Nothing in this class checks that FromUnixMs is at most ToUnixMs.
    /// </summary>
    private long fromUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long FromUnixMs {
      get { return fromUnixMs_; }
      set {
        fromUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "to_unix_ms" field.</summary>
    public const int ToUnixMsFieldNumber = 4;
    private long toUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long ToUnixMs {
      get { return toUnixMs_; }
      set {
        toUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "mode" field.</summary>
    public const int ModeFieldNumber = 5;
    /// <summary>
    /// Held as free text. This class compares, hashes and serializes the text exactly as it is and
    /// never checks it against a set of allowed values.
    /// </summary>
    private string mode_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Mode {
      get { return mode_; }
      set {
        mode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "intrabar_rule" field.</summary>
    public const int IntrabarRuleFieldNumber = 6;
    private string intrabarRule_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string IntrabarRule {
      get { return intrabarRule_; }
      set {
        intrabarRule_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "spread_mode" field.</summary>
    public const int SpreadModeFieldNumber = 7;
    private string spreadMode_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SpreadMode {
      get { return spreadMode_; }
      set {
        spreadMode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "spread" field.</summary>
    public const int SpreadFieldNumber = 8;
    /// <summary>
    /// Although it reads like a number, the spread is stored as a string. This class never parses
    /// it, so any text, including non-numeric text, round-trips unchanged.
    /// </summary>
    private string spread_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Spread {
      get { return spread_; }
      set {
        spread_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "spread_min" field.</summary>
    public const int SpreadMinFieldNumber = 9;
    private string spreadMin_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SpreadMin {
      get { return spreadMin_; }
      set {
        spreadMin_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "spread_max" field.</summary>
    public const int SpreadMaxFieldNumber = 10;
    private string spreadMax_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SpreadMax {
      get { return spreadMax_; }
      set {
        spreadMax_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "spread_seed" field.</summary>
    public const int SpreadSeedFieldNumber = 11;
    /// <summary>
    /// Unsigned 64-bit. A seed of 0 equals the default, so it is never written, and reading it back
    /// still yields 0.
    /// </summary>
    private ulong spreadSeed_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong SpreadSeed {
      get { return spreadSeed_; }
      set {
        spreadSeed_ = value;
      }
    }

    /// <summary>Field number for the "slippage_ticks" field.</summary>
    public const int SlippageTicksFieldNumber = 12;
    /// <summary>
    /// Unsigned, so a negative tick count cannot be stored. It is written as a varint, which takes
    /// one byte for values up to 127.
    /// </summary>
    private uint slippageTicks_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint SlippageTicks {
      get { return slippageTicks_; }
      set {
        slippageTicks_ = value;
      }
    }

    /// <summary>Field number for the "commission_type" field.</summary>
    public const int CommissionTypeFieldNumber = 13;
    private string commissionType_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CommissionType {
      get { return commissionType_; }
      set {
        commissionType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "commission_value" field.</summary>
    public const int CommissionValueFieldNumber = 14;
    private string commissionValue_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CommissionValue {
      get { return commissionValue_; }
      set {
        commissionValue_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "initial_capital" field.</summary>
    public const int InitialCapitalFieldNumber = 15;
    /// <summary>
    /// Kept as text in the same way as the spread fields. Any numeric meaning is given to it only
    /// by code that reads this property.
    /// </summary>
    private string initialCapital_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string InitialCapital {
      get { return initialCapital_; }
      set {
        initialCapital_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "account_currency" field.</summary>
    public const int AccountCurrencyFieldNumber = 16;
    private string accountCurrency_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string AccountCurrency {
      get { return accountCurrency_; }
      set {
        accountCurrency_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "process_orders_on_close" field.</summary>
    public const int ProcessOrdersOnCloseFieldNumber = 17;
    /// <summary>
    /// Because false is the default, only true ever reaches the wire, where it takes three bytes
    /// including its two-byte tag.
    /// </summary>
    private bool processOrdersOnClose_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool ProcessOrdersOnClose {
      get { return processOrdersOnClose_; }
      set {
        processOrdersOnClose_ = value;
      }
    }

    /// <summary>Field number for the "pyramiding" field.</summary>
    public const int PyramidingFieldNumber = 18;
    /// <summary>
    /// An unsigned count. Zero is the default and is never written, so a sender cannot mark 0 as
    /// having been set explicitly.
    /// </summary>
    private uint pyramiding_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint Pyramiding {
      get { return pyramiding_; }
      set {
        pyramiding_ = value;
      }
    }

    /// <summary>Field number for the "close_entries_rule" field.</summary>
    public const int CloseEntriesRuleFieldNumber = 19;
    private string closeEntriesRule_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CloseEntriesRule {
      get { return closeEntriesRule_; }
      set {
        closeEntriesRule_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "default_qty_type" field.</summary>
    public const int DefaultQtyTypeFieldNumber = 20;
    private string defaultQtyType_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string DefaultQtyType {
      get { return defaultQtyType_; }
      set {
        defaultQtyType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "default_qty_value" field.</summary>
    public const int DefaultQtyValueFieldNumber = 21;
    private string defaultQtyValue_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string DefaultQtyValue {
      get { return defaultQtyValue_; }
      set {
        defaultQtyValue_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "fill_limits_assumption_ticks" field.</summary>
    public const int FillLimitsAssumptionTicksFieldNumber = 22;
    /// <summary>
    /// Unsigned tick count. A value of 0 is left out of writes and merges in the same way as the
    /// other numeric fields.
    /// </summary>
    private uint fillLimitsAssumptionTicks_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint FillLimitsAssumptionTicks {
      get { return fillLimitsAssumptionTicks_; }
      set {
        fillLimitsAssumptionTicks_ = value;
      }
    }

    /// <summary>Field number for the "max_bars" field.</summary>
    public const int MaxBarsFieldNumber = 23;
    /// <summary>
    /// The highest field number in the message. Like every field numbered 16 or above, it needs a
    /// two-byte tag on the wire.
    /// </summary>
    private uint maxBars_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint MaxBars {
      get { return maxBars_; }
      set {
        maxBars_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // The as cast turns any object that is not a BacktestSettings into null, and the typed
      // overload then returns false for it.
      return Equals(other as BacktestSettings);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(BacktestSettings other) {
      // The null check comes first so the field comparisons below never dereference a null other.
      // The same-reference shortcut skips all 23 comparisons when an instance is compared with
      // itself.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Each field is compared in field-number order, and the method returns false at the first
      // difference. String comparison with != is ordinal and value-based, not by reference.
      if (SymbolId != other.SymbolId) return false;
      if (Timeframe != other.Timeframe) return false;
      if (FromUnixMs != other.FromUnixMs) return false;
      if (ToUnixMs != other.ToUnixMs) return false;
      if (Mode != other.Mode) return false;
      if (IntrabarRule != other.IntrabarRule) return false;
      if (SpreadMode != other.SpreadMode) return false;
      if (Spread != other.Spread) return false;
      if (SpreadMin != other.SpreadMin) return false;
      if (SpreadMax != other.SpreadMax) return false;
      if (SpreadSeed != other.SpreadSeed) return false;
      if (SlippageTicks != other.SlippageTicks) return false;
      if (CommissionType != other.CommissionType) return false;
      if (CommissionValue != other.CommissionValue) return false;
      if (InitialCapital != other.InitialCapital) return false;
      if (AccountCurrency != other.AccountCurrency) return false;
      if (ProcessOrdersOnClose != other.ProcessOrdersOnClose) return false;
      if (Pyramiding != other.Pyramiding) return false;
      if (CloseEntriesRule != other.CloseEntriesRule) return false;
      if (DefaultQtyType != other.DefaultQtyType) return false;
      if (DefaultQtyValue != other.DefaultQtyValue) return false;
      if (FillLimitsAssumptionTicks != other.FillLimitsAssumptionTicks) return false;
      if (MaxBars != other.MaxBars) return false;
      // The static object.Equals treats two null sets as equal, so two messages match here only
      // when both have no unknown fields or both have equal ones.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each non-default field, which agrees with Equals
      // because a default value and an absent field are the same value. With XOR, Pyramiding 3
      // with MaxBars 0 and Pyramiding 0 with MaxBars 3 hash alike, because uint's hash is its
      // value.
      int hash = 1;
      if (SymbolId.Length != 0) hash ^= SymbolId.GetHashCode();
      if (Timeframe.Length != 0) hash ^= Timeframe.GetHashCode();
      if (FromUnixMs != 0L) hash ^= FromUnixMs.GetHashCode();
      if (ToUnixMs != 0L) hash ^= ToUnixMs.GetHashCode();
      if (Mode.Length != 0) hash ^= Mode.GetHashCode();
      if (IntrabarRule.Length != 0) hash ^= IntrabarRule.GetHashCode();
      if (SpreadMode.Length != 0) hash ^= SpreadMode.GetHashCode();
      if (Spread.Length != 0) hash ^= Spread.GetHashCode();
      if (SpreadMin.Length != 0) hash ^= SpreadMin.GetHashCode();
      if (SpreadMax.Length != 0) hash ^= SpreadMax.GetHashCode();
      if (SpreadSeed != 0UL) hash ^= SpreadSeed.GetHashCode();
      if (SlippageTicks != 0) hash ^= SlippageTicks.GetHashCode();
      if (CommissionType.Length != 0) hash ^= CommissionType.GetHashCode();
      if (CommissionValue.Length != 0) hash ^= CommissionValue.GetHashCode();
      if (InitialCapital.Length != 0) hash ^= InitialCapital.GetHashCode();
      if (AccountCurrency.Length != 0) hash ^= AccountCurrency.GetHashCode();
      if (ProcessOrdersOnClose != false) hash ^= ProcessOrdersOnClose.GetHashCode();
      if (Pyramiding != 0) hash ^= Pyramiding.GetHashCode();
      if (CloseEntriesRule.Length != 0) hash ^= CloseEntriesRule.GetHashCode();
      if (DefaultQtyType.Length != 0) hash ^= DefaultQtyType.GetHashCode();
      if (DefaultQtyValue.Length != 0) hash ^= DefaultQtyValue.GetHashCode();
      if (FillLimitsAssumptionTicks != 0) hash ^= FillLimitsAssumptionTicks.GetHashCode();
      if (MaxBars != 0) hash ^= MaxBars.GetHashCode();
      // Unknown fields count toward the hash, in line with Equals, which also compares them.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces the JSON form with JsonFormatter.ToDiagnosticString, which is meant for logs and
      // debugging rather than for storing or sending data.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the stream to WriteRawMessage, which calls InternalWriteTo below with a write
      // context.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order. Each tag is the field number shifted
      // left three bits, ORed with the wire type. For SymbolId that is (1 << 3) | 2 = 10, where 2
      // marks a length-prefixed value.
      if (SymbolId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(SymbolId);
      }
      if (Timeframe.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Timeframe);
      }
      if (FromUnixMs != 0L) {
        // Tag 24 is (3 << 3) | 0, where wire type 0 marks a varint. A value such as 1000 needs two
        // varint bytes, so the field takes three bytes in all.
        output.WriteRawTag(24);
        output.WriteInt64(FromUnixMs);
      }
      if (ToUnixMs != 0L) {
        output.WriteRawTag(32);
        output.WriteInt64(ToUnixMs);
      }
      if (Mode.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(Mode);
      }
      if (IntrabarRule.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(IntrabarRule);
      }
      if (SpreadMode.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(SpreadMode);
      }
      if (Spread.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(Spread);
      }
      if (SpreadMin.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(SpreadMin);
      }
      if (SpreadMax.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(SpreadMax);
      }
      if (SpreadSeed != 0UL) {
        // Tag 88 is (11 << 3) | 0. The seed is written as an unsigned varint, so large seeds can
        // take up to ten bytes.
        output.WriteRawTag(88);
        output.WriteUInt64(SpreadSeed);
      }
      if (SlippageTicks != 0) {
        output.WriteRawTag(96);
        output.WriteUInt32(SlippageTicks);
      }
      if (CommissionType.Length != 0) {
        output.WriteRawTag(106);
        output.WriteString(CommissionType);
      }
      if (CommissionValue.Length != 0) {
        output.WriteRawTag(114);
        output.WriteString(CommissionValue);
      }
      if (InitialCapital.Length != 0) {
        output.WriteRawTag(122);
        output.WriteString(InitialCapital);
      }
      if (AccountCurrency.Length != 0) {
        // From field 16 on, the tag no longer fits in one varint byte: (16 << 3) | 2 = 130 is
        // encoded as the two bytes 0x82 0x01, which appear here as 130 and 1.
        output.WriteRawTag(130, 1);
        output.WriteString(AccountCurrency);
      }
      if (ProcessOrdersOnClose != false) {
        // (17 << 3) | 0 = 136 gives the bytes 136 and 1, followed by one byte holding 1 for true.
        output.WriteRawTag(136, 1);
        output.WriteBool(ProcessOrdersOnClose);
      }
      if (Pyramiding != 0) {
        output.WriteRawTag(144, 1);
        output.WriteUInt32(Pyramiding);
      }
      if (CloseEntriesRule.Length != 0) {
        output.WriteRawTag(154, 1);
        output.WriteString(CloseEntriesRule);
      }
      if (DefaultQtyType.Length != 0) {
        output.WriteRawTag(162, 1);
        output.WriteString(DefaultQtyType);
      }
      if (DefaultQtyValue.Length != 0) {
        output.WriteRawTag(170, 1);
        output.WriteString(DefaultQtyValue);
      }
      if (FillLimitsAssumptionTicks != 0) {
        output.WriteRawTag(176, 1);
        output.WriteUInt32(FillLimitsAssumptionTicks);
      }
      if (MaxBars != 0) {
        // (23 << 3) | 0 = 184 gives the bytes 184 and 1, the last known field in the output.
        output.WriteRawTag(184, 1);
        output.WriteUInt32(MaxBars);
      }
      // Unknown fields go last, after every known field, so bytes this class could not read are
      // passed on unchanged.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Must follow InternalWriteTo step for step, because callers use this count to size buffers
      // and length prefixes. For SymbolId "xy" the count is 1 tag byte + 1 length byte + 2 data
      // bytes = 4.
      int size = 0;
      if (SymbolId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SymbolId);
      }
      if (Timeframe.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Timeframe);
      }
      if (FromUnixMs != 0L) {
        // ComputeInt64Size returns ten for any negative value, matching the ten-byte varint that
        // WriteInt64 emits.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(FromUnixMs);
      }
      if (ToUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(ToUnixMs);
      }
      if (Mode.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Mode);
      }
      if (IntrabarRule.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(IntrabarRule);
      }
      if (SpreadMode.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SpreadMode);
      }
      if (Spread.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Spread);
      }
      if (SpreadMin.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SpreadMin);
      }
      if (SpreadMax.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SpreadMax);
      }
      if (SpreadSeed != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(SpreadSeed);
      }
      if (SlippageTicks != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(SlippageTicks);
      }
      if (CommissionType.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CommissionType);
      }
      if (CommissionValue.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CommissionValue);
      }
      if (InitialCapital.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InitialCapital);
      }
      if (AccountCurrency.Length != 0) {
        // Fields numbered 16 and above add 2 for their two-byte tag instead of 1, matching the
        // WriteRawTag calls that take two bytes.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(AccountCurrency);
      }
      if (ProcessOrdersOnClose != false) {
        // A bool's varint is always one byte, so the total is a fixed 2 + 1 = 3 and needs no
        // Compute call.
        size += 2 + 1;
      }
      if (Pyramiding != 0) {
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(Pyramiding);
      }
      if (CloseEntriesRule.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(CloseEntriesRule);
      }
      if (DefaultQtyType.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(DefaultQtyType);
      }
      if (DefaultQtyValue.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(DefaultQtyValue);
      }
      if (FillLimitsAssumptionTicks != 0) {
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(FillLimitsAssumptionTicks);
      }
      if (MaxBars != 0) {
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(MaxBars);
      }
      if (_unknownFields != null) {
        // Adds the exact byte count of the unknown fields that InternalWriteTo appends at the end.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(BacktestSettings other) {
      // Merging from null changes nothing and does not throw.
      if (other == null) {
        return;
      }
      // Only fields that are non-default in other overwrite this instance. Merging cannot reset a
      // field to "", 0 or false, so to clear a value, assign it through its property directly.
      if (other.SymbolId.Length != 0) {
        SymbolId = other.SymbolId;
      }
      if (other.Timeframe.Length != 0) {
        Timeframe = other.Timeframe;
      }
      if (other.FromUnixMs != 0L) {
        FromUnixMs = other.FromUnixMs;
      }
      if (other.ToUnixMs != 0L) {
        ToUnixMs = other.ToUnixMs;
      }
      if (other.Mode.Length != 0) {
        Mode = other.Mode;
      }
      if (other.IntrabarRule.Length != 0) {
        IntrabarRule = other.IntrabarRule;
      }
      if (other.SpreadMode.Length != 0) {
        SpreadMode = other.SpreadMode;
      }
      if (other.Spread.Length != 0) {
        Spread = other.Spread;
      }
      if (other.SpreadMin.Length != 0) {
        SpreadMin = other.SpreadMin;
      }
      if (other.SpreadMax.Length != 0) {
        SpreadMax = other.SpreadMax;
      }
      if (other.SpreadSeed != 0UL) {
        SpreadSeed = other.SpreadSeed;
      }
      if (other.SlippageTicks != 0) {
        SlippageTicks = other.SlippageTicks;
      }
      if (other.CommissionType.Length != 0) {
        CommissionType = other.CommissionType;
      }
      if (other.CommissionValue.Length != 0) {
        CommissionValue = other.CommissionValue;
      }
      if (other.InitialCapital.Length != 0) {
        InitialCapital = other.InitialCapital;
      }
      if (other.AccountCurrency.Length != 0) {
        AccountCurrency = other.AccountCurrency;
      }
      if (other.ProcessOrdersOnClose != false) {
        ProcessOrdersOnClose = other.ProcessOrdersOnClose;
      }
      if (other.Pyramiding != 0) {
        Pyramiding = other.Pyramiding;
      }
      if (other.CloseEntriesRule.Length != 0) {
        CloseEntriesRule = other.CloseEntriesRule;
      }
      if (other.DefaultQtyType.Length != 0) {
        DefaultQtyType = other.DefaultQtyType;
      }
      if (other.DefaultQtyValue.Length != 0) {
        DefaultQtyValue = other.DefaultQtyValue;
      }
      if (other.FillLimitsAssumptionTicks != 0) {
        FillLimitsAssumptionTicks = other.FillLimitsAssumptionTicks;
      }
      if (other.MaxBars != 0) {
        MaxBars = other.MaxBars;
      }
      // Unknown fields from both instances are combined, and the result is stored back because the
      // helper may create a new set when this one is null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // Hands the stream to ReadRawMessage, which calls InternalMergeFrom below with a parse
      // context.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      // Values are merged into the current state. Fields missing from the input keep whatever
      // value they already held.
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group. Reading stops there, and fields already read stay
      // set.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // A tag with no case here, whether from an unlisted field number or an unexpected wire
            // type, is stored in _unknownFields instead of failing, and InternalWriteTo later
            // writes it back.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // When a tag appears more than once, each read overwrites the last, so the final
            // occurrence wins.
            SymbolId = input.ReadString();
            break;
          }
          case 18: {
            Timeframe = input.ReadString();
            break;
          }
          case 24: {
            FromUnixMs = input.ReadInt64();
            break;
          }
          case 32: {
            ToUnixMs = input.ReadInt64();
            break;
          }
          case 42: {
            Mode = input.ReadString();
            break;
          }
          case 50: {
            IntrabarRule = input.ReadString();
            break;
          }
          case 58: {
            SpreadMode = input.ReadString();
            break;
          }
          case 66: {
            Spread = input.ReadString();
            break;
          }
          case 74: {
            SpreadMin = input.ReadString();
            break;
          }
          case 82: {
            SpreadMax = input.ReadString();
            break;
          }
          case 88: {
            SpreadSeed = input.ReadUInt64();
            break;
          }
          case 96: {
            SlippageTicks = input.ReadUInt32();
            break;
          }
          case 106: {
            CommissionType = input.ReadString();
            break;
          }
          case 114: {
            CommissionValue = input.ReadString();
            break;
          }
          case 122: {
            InitialCapital = input.ReadString();
            break;
          }
          // ReadTag returns the decoded varint, so the two bytes 130, 1 arrive here as the single
          // number 130.
          case 130: {
            AccountCurrency = input.ReadString();
            break;
          }
          case 136: {
            // ReadBool reads a varint and treats any nonzero value as true.
            ProcessOrdersOnClose = input.ReadBool();
            break;
          }
          case 144: {
            Pyramiding = input.ReadUInt32();
            break;
          }
          case 154: {
            CloseEntriesRule = input.ReadString();
            break;
          }
          case 162: {
            DefaultQtyType = input.ReadString();
            break;
          }
          case 170: {
            DefaultQtyValue = input.ReadString();
            break;
          }
          case 176: {
            FillLimitsAssumptionTicks = input.ReadUInt32();
            break;
          }
          case 184: {
            // Field 23 arrives as decoded tag 184. This is the last case, and any higher field
            // number falls to the default branch.
            MaxBars = input.ReadUInt32();
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
