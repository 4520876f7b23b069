/*
 * Defines three protocol buffer message classes: a device description with three strings and an
 * optional date, a container that pairs one optional DeviceInfo with a list of Measurement
 * messages, and a metadata record with a string, an int, a float list and a flag. Each class
 * follows the same cycle: parse with Parser or MergeFrom(CodedInputStream), read or edit through
 * properties, then serialize by calling CalculateSize and WriteTo, which must agree byte for byte.
 * Scalar fields left at their default ("", 0, false) are never written and never override on
 * merge. Tags the switch statements do not recognise go into _unknownFields and are written back
 * out on serialization.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace JalmeBex.Protobuf.Measurements {

  /// <summary>
  /// Message made of three required-non-null strings (fields 1 to 3) and an optional LocalDateTime
  /// (field 4); MeasurementsContainer nests it as its field 1.
  /// </summary>
  public sealed class DeviceInfo : pb::IMessage<DeviceInfo> {
    /// <summary>
    /// Shared, stateless factory; each parse calls the lambda to get a fresh instance and then
    /// fills it through MergeFrom(CodedInputStream).
    /// </summary>
    private static readonly pb::MessageParser<DeviceInfo> _parser = new pb::MessageParser<DeviceInfo>(() => new DeviceInfo());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in, which is why every use below
    /// checks for null or goes through UnknownFieldSet helpers.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<DeviceInfo> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 selects this message's descriptor from the list held by
      // MeasurementsReflection.Descriptor; the other classes here use 3 and 4 in the same way.
      get { return global::JalmeBex.Protobuf.Measurements.MeasurementsReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public DeviceInfo() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public DeviceInfo(DeviceInfo other) : this() {
      // Strings are immutable in C#, so sharing the references is enough here; only the nested
      // message needs its own Clone to keep the copy independent.
      serialNum_ = other.serialNum_;
      model_ = other.model_;
      firmwareVersion_ = other.firmwareVersion_;
      date_ = other.date_ != null ? other.date_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public DeviceInfo Clone() {
      return new DeviceInfo(this);
    }

    /// <summary>Field number for the "serialNum" field.</summary>
    public const int SerialNumFieldNumber = 1;
    /// <summary>
    /// Starts as "" rather than null, so Length checks elsewhere never need a null test.
    /// </summary>
    private string serialNum_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string SerialNum {
      get { return serialNum_; }
      set {
        // CheckNotNull keeps the no-null rule for setters, which GetHashCode, WriteTo and
        // CalculateSize depend on when they read Length.
        serialNum_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "model" field.</summary>
    public const int ModelFieldNumber = 2;
    private string model_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Model {
      get { return model_; }
      set {
        model_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "firmwareVersion" field.</summary>
    public const int FirmwareVersionFieldNumber = 3;
    private string firmwareVersion_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string FirmwareVersion {
      get { return firmwareVersion_; }
      set {
        firmwareVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "date" field.</summary>
    public const int DateFieldNumber = 4;
    private global::JalmeBex.Protobuf.Measurements.LocalDateTime date_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::JalmeBex.Protobuf.Measurements.LocalDateTime Date {
      get { return date_; }
      set {
        // Null is accepted and means the field is absent: WriteTo skips it and Equals treats two
        // nulls as equal.
        date_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as DeviceInfo);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(DeviceInfo other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SerialNum != other.SerialNum) return false;
      if (Model != other.Model) return false;
      if (FirmwareVersion != other.FirmwareVersion) return false;
      // object.Equals handles the case where one or both dates are null before calling
      // LocalDateTime's own Equals.
      if (!object.Equals(Date, other.Date)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      // Only non-default fields are mixed in, so two messages that Equals treats as equal also
      // produce the same hash.
      int hash = 1;
      if (SerialNum.Length != 0) hash ^= SerialNum.GetHashCode();
      if (Model.Length != 0) hash ^= Model.GetHashCode();
      if (FirmwareVersion.Length != 0) hash ^= FirmwareVersion.GetHashCode();
      if (date_ != null) hash ^= Date.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      // Tag 10 is field 1 with wire type 2 (length-delimited): (1 << 3) | 2. Tags 18, 26 and 34
      // below follow the same rule for fields 2, 3 and 4.
      if (SerialNum.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(SerialNum);
      }
      if (Model.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Model);
      }
      if (FirmwareVersion.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(FirmwareVersion);
      }
      if (date_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(Date);
      }
      // Unknown fields go last so that parsing and writing again keeps fields this class does not
      // know.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (SerialNum.Length != 0) {
        // Each tag fits in one byte because every field number is below 16; for SerialNum "AB"
        // this adds 1 tag byte + 1 length byte + 2 data bytes = 4.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SerialNum);
      }
      if (Model.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Model);
      }
      if (FirmwareVersion.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(FirmwareVersion);
      }
      if (date_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Date);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(DeviceInfo other) {
      // Merge rule: non-empty strings from other replace ours, empty ones leave ours alone, and a
      // present Date is merged field by field rather than replaced.
      if (other == null) {
        return;
      }
      if (other.SerialNum.Length != 0) {
        SerialNum = other.SerialNum;
      }
      if (other.Model.Length != 0) {
        Model = other.Model;
      }
      if (other.FirmwareVersion.Length != 0) {
        FirmwareVersion = other.FirmwareVersion;
      }
      if (other.date_ != null) {
        // A fresh LocalDateTime is created and merged into, so this instance never ends up holding
        // the same Date object as other.
        if (date_ == null) {
          Date = new global::JalmeBex.Protobuf.Measurements.LocalDateTime();
        }
        Date.MergeFrom(other.Date);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, or at the end of the current nested message
      // when called inside ReadMessage, and that ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag not listed, including a known field number sent with an unexpected wire
            // type, is kept as an unknown field and not dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            SerialNum = input.ReadString();
            break;
          }
          case 18: {
            Model = input.ReadString();
            break;
          }
          case 26: {
            FirmwareVersion = input.ReadString();
            break;
          }
          case 34: {
            // A repeated tag 34 merges into the existing Date instead of replacing it, which is
            // protobuf's rule for message fields that appear more than once.
            if (date_ == null) {
              Date = new global::JalmeBex.Protobuf.Measurements.LocalDateTime();
            }
            input.ReadMessage(Date);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Top-level record: an optional DeviceInfo at field 1 and any number of Measurement messages at
  /// field 2, each written as its own length-delimited entry.
  /// </summary>
  public sealed class MeasurementsContainer : pb::IMessage<MeasurementsContainer> {
    private static readonly pb::MessageParser<MeasurementsContainer> _parser = new pb::MessageParser<MeasurementsContainer>(() => new MeasurementsContainer());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<MeasurementsContainer> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::JalmeBex.Protobuf.Measurements.MeasurementsReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public MeasurementsContainer() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public MeasurementsContainer(MeasurementsContainer other) : this() {
      // Copying needs the DeviceInfo clone and the list clone so that editing the copy's list does
      // not change the original's list.
      deviceInfo_ = other.deviceInfo_ != null ? other.deviceInfo_.Clone() : null;
      measurements_ = other.measurements_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public MeasurementsContainer Clone() {
      return new MeasurementsContainer(this);
    }

    /// <summary>Field number for the "deviceInfo" field.</summary>
    public const int DeviceInfoFieldNumber = 1;
    private global::JalmeBex.Protobuf.Measurements.DeviceInfo deviceInfo_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::JalmeBex.Protobuf.Measurements.DeviceInfo DeviceInfo {
      get { return deviceInfo_; }
      set {
        deviceInfo_ = value;
      }
    }

    /// <summary>Field number for the "measurements" field.</summary>
    public const int MeasurementsFieldNumber = 2;
    /// <summary>
    /// Codec for field 2 with tag 18 (wire type 2); WriteTo, CalculateSize and the parser all share
    /// it, so writing and reading use the same tag.
    /// </summary>
    private static readonly pb::FieldCodec<global::JalmeBex.Protobuf.Measurements.Measurement> _repeated_measurements_codec
        = pb::FieldCodec.ForMessage(18, global::JalmeBex.Protobuf.Measurements.Measurement.Parser);
    /// <summary>
    /// Read-only field with a getter only: callers add or remove items in this list but cannot swap
    /// it out, so it is never null.
    /// </summary>
    private readonly pbc::RepeatedField<global::JalmeBex.Protobuf.Measurements.Measurement> measurements_ = new pbc::RepeatedField<global::JalmeBex.Protobuf.Measurements.Measurement>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<global::JalmeBex.Protobuf.Measurements.Measurement> Measurements {
      get { return measurements_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as MeasurementsContainer);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(MeasurementsContainer other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(DeviceInfo, other.DeviceInfo)) return false;
      // Lists are equal only with the same count and equal elements in the same order.
      if(!measurements_.Equals(other.measurements_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      if (deviceInfo_ != null) hash ^= DeviceInfo.GetHashCode();
      hash ^= measurements_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      if (deviceInfo_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(DeviceInfo);
      }
      // Writes tag 18 plus a length-prefixed Measurement for each element; an empty list writes
      // nothing.
      measurements_.WriteTo(output, _repeated_measurements_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (deviceInfo_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DeviceInfo);
      }
      // Must match what the WriteTo line above writes; zero for an empty list.
      size += measurements_.CalculateSize(_repeated_measurements_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(MeasurementsContainer other) {
      if (other == null) {
        return;
      }
      if (other.deviceInfo_ != null) {
        if (deviceInfo_ == null) {
          DeviceInfo = new global::JalmeBex.Protobuf.Measurements.DeviceInfo();
        }
        DeviceInfo.MergeFrom(other.DeviceInfo);
      }
      // Repeated fields merge by appending, so merging a container with 2 measurements into one
      // with 3 leaves 5.
      measurements_.Add(other.measurements_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            if (deviceInfo_ == null) {
              DeviceInfo = new global::JalmeBex.Protobuf.Measurements.DeviceInfo();
            }
            input.ReadMessage(DeviceInfo);
            break;
          }
          case 18: {
            // Each tag-18 entry appends one parsed Measurement; entries keep the order they have
            // in the input.
            measurements_.AddEntriesFrom(input, _repeated_measurements_codec);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Record with a string at field 1, a varint int at field 2, a packed float list at field 3 and a
  /// bool at field 4.
  /// </summary>
  public sealed class AdditionalMetadata : pb::IMessage<AdditionalMetadata> {
    private static readonly pb::MessageParser<AdditionalMetadata> _parser = new pb::MessageParser<AdditionalMetadata>(() => new AdditionalMetadata());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<AdditionalMetadata> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::JalmeBex.Protobuf.Measurements.MeasurementsReflection.Descriptor.MessageTypes[4]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public AdditionalMetadata() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public AdditionalMetadata(AdditionalMetadata other) : this() {
      patientId_ = other.patientId_;
      inclination_ = other.inclination_;
      // The float list is cloned, so both objects do not share one list.
      intermediateResults_ = other.intermediateResults_.Clone();
      marked_ = other.marked_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public AdditionalMetadata Clone() {
      return new AdditionalMetadata(this);
    }

    /// <summary>Field number for the "patientId" field.</summary>
    public const int PatientIdFieldNumber = 1;
    private string patientId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string PatientId {
      get { return patientId_; }
      set {
        patientId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "inclination" field.</summary>
    public const int InclinationFieldNumber = 2;
    /// <summary>
    /// Written as a varint int32: 5 takes 1 byte after the tag, but any negative value takes 10
    /// bytes because it is sign-extended to 64 bits.
    /// </summary>
    private int inclination_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int Inclination {
      get { return inclination_; }
      set {
        inclination_ = value;
      }
    }

    /// <summary>Field number for the "intermediateResults" field.</summary>
    public const int IntermediateResultsFieldNumber = 3;
    /// <summary>
    /// Tag 26 is field 3 with wire type 2, so all floats are written packed in one length-delimited
    /// block of 4 bytes each: three floats take 1 tag + 1 length + 12 bytes = 14.
    /// </summary>
    private static readonly pb::FieldCodec<float> _repeated_intermediateResults_codec
        = pb::FieldCodec.ForFloat(26);
    private readonly pbc::RepeatedField<float> intermediateResults_ = new pbc::RepeatedField<float>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<float> IntermediateResults {
      get { return intermediateResults_; }
    }

    /// <summary>Field number for the "marked" field.</summary>
    public const int MarkedFieldNumber = 4;
    private bool marked_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Marked {
      get { return marked_; }
      set {
        marked_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as AdditionalMetadata);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(AdditionalMetadata other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (PatientId != other.PatientId) return false;
      if (Inclination != other.Inclination) return false;
      // Compared in order, element by element, as for the measurement list.
      if(!intermediateResults_.Equals(other.intermediateResults_)) return false;
      if (Marked != other.Marked) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      if (PatientId.Length != 0) hash ^= PatientId.GetHashCode();
      if (Inclination != 0) hash ^= Inclination.GetHashCode();
      hash ^= intermediateResults_.GetHashCode();
      // Only true changes the hash, matching WriteTo, which writes Marked only when it is true.
      if (Marked != false) hash ^= Marked.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      if (PatientId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(PatientId);
      }
      if (Inclination != 0) {
        // Tag 16 is field 2 with wire type 0 (varint).
        output.WriteRawTag(16);
        output.WriteInt32(Inclination);
      }
      // An empty list writes nothing, not even an empty packed block.
      intermediateResults_.WriteTo(output, _repeated_intermediateResults_codec);
      if (Marked != false) {
        output.WriteRawTag(32);
        output.WriteBool(Marked);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (PatientId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PatientId);
      }
      if (Inclination != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Inclination);
      }
      size += intermediateResults_.CalculateSize(_repeated_intermediateResults_codec);
      if (Marked != false) {
        // One tag byte (32, field 4, varint) plus one byte for the encoded true.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(AdditionalMetadata other) {
      if (other == null) {
        return;
      }
      if (other.PatientId.Length != 0) {
        PatientId = other.PatientId;
      }
      // A zero Inclination in other cannot clear a non-zero value here, because zero is treated as
      // "not set".
      if (other.Inclination != 0) {
        Inclination = other.Inclination;
      }
      // Appends other's floats after ours, so merging is not the same as replacing the list.
      intermediateResults_.Add(other.intermediateResults_);
      if (other.Marked != false) {
        Marked = other.Marked;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            PatientId = input.ReadString();
            break;
          }
          case 16: {
            Inclination = input.ReadInt32();
            break;
          }
          // 26 reads a packed block and 29 (field 3, wire type 5, fixed32) reads one unpacked
          // float, so input in either layout ends up in the same list.
          case 26:
          case 29: {
            intermediateResults_.AddEntriesFrom(input, _repeated_intermediateResults_codec);
            break;
          }
          case 32: {
            // If tag 32 shows up more than once, the last value wins, as with the other scalar
            // fields in these switches.
            Marked = input.ReadBool();
            break;
          }
        }
      }
    }
  }

}
