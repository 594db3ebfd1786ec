/*
 * Holds one snapshot of a network adapter as a protocol buffer message with 25 scalar fields: an
 * index, status and address strings, 64-bit counters, per-second rates, link speeds and
 * utilization values. The Google.Protobuf runtime serializes it through CalculateSize and WriteTo,
 * which reaches InternalWriteTo. It parses it through Parser or MergeFrom(CodedInputStream), which
 * reaches InternalMergeFrom. Each of these skips or ignores a field holding its default (0 or ""),
 * so a field set to its default cannot be told apart from one never set. Tags this class does not
 * know are kept in _unknownFields, and writing and merging carry them along so they are not lost.
 */
#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BrariRo.Grpc {

  #region Messages
  /// <summary>
  /// The debugger shows the JSON text from ToString without surrounding quotes ("nq") instead of
  /// the type name.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class AdapterSnapshotProto : pb::IMessage<AdapterSnapshotProto>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Parsing starts from the fresh, all-default instance this factory returns and fills it by
    /// merging the input into it.
    /// </summary>
    private static readonly pb::MessageParser<AdapterSnapshotProto> _parser = new pb::MessageParser<AdapterSnapshotProto>(() => new AdapterSnapshotProto());
    /// <summary>
    /// Stays null until an unrecognized tag is read or merged in; every use below checks for null
    /// first, and a null set adds nothing to size, hash or output.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<AdapterSnapshotProto> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 3 selects the fourth message type in the file descriptor held by BrariroReflection;
      // it must match this message's position there.
      get { return global::BrariRo.Grpc.BrariroReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public AdapterSnapshotProto() {
    }

    /// <summary>
    /// Every field is a number or an immutable string, so plain assignment gives a copy that later
    /// changes to either message cannot affect; only the unknown-field set is cloned so the two
    /// messages do not share it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public AdapterSnapshotProto(AdapterSnapshotProto other) : this() {
      interfaceIndex_ = other.interfaceIndex_;
      name_ = other.name_;
      description_ = other.description_;
      operStatus_ = other.operStatus_;
      inOctets_ = other.inOctets_;
      outOctets_ = other.outOctets_;
      inBytesPerSec_ = other.inBytesPerSec_;
      outBytesPerSec_ = other.outBytesPerSec_;
      transmitLinkSpeed_ = other.transmitLinkSpeed_;
      receiveLinkSpeed_ = other.receiveLinkSpeed_;
      transmitUtilization_ = other.transmitUtilization_;
      receiveUtilization_ = other.receiveUtilization_;
      macAddress_ = other.macAddress_;
      ipv4Address_ = other.ipv4Address_;
      ipv6Address_ = other.ipv6Address_;
      gateway_ = other.gateway_;
      dnsServers_ = other.dnsServers_;
      mediaType_ = other.mediaType_;
      mtu_ = other.mtu_;
      inErrors_ = other.inErrors_;
      outErrors_ = other.outErrors_;
      inDiscards_ = other.inDiscards_;
      outDiscards_ = other.outDiscards_;
      inUcastPkts_ = other.inUcastPkts_;
      outUcastPkts_ = other.outUcastPkts_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public AdapterSnapshotProto Clone() {
      // Returns a copy with its own unknown-field set, made through the copy constructor.
      return new AdapterSnapshotProto(this);
    }

    /// <summary>Field number for the "interface_index" field.</summary>
    public const int InterfaceIndexFieldNumber = 1;
    /// <summary>
    /// Encoded as a varint: values 0–127 take one byte and 300 takes two; 0 is the default and is
    /// never written.
    /// </summary>
    private uint interfaceIndex_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint InterfaceIndex {
      get { return interfaceIndex_; }
      set {
        interfaceIndex_ = value;
      }
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 2;
    /// <summary>
    /// String fields start as "" rather than null, and each setter rejects null, so the Length
    /// checks in hashing, sizing, writing and merging never meet a null.
    /// </summary>
    private string name_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "description" field.</summary>
    public const int DescriptionFieldNumber = 3;
    private string description_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Description {
      get { return description_; }
      set {
        description_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "oper_status" field.</summary>
    public const int OperStatusFieldNumber = 4;
    private string operStatus_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string OperStatus {
      get { return operStatus_; }
      set {
        operStatus_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "in_octets" field.</summary>
    public const int InOctetsFieldNumber = 5;
    /// <summary>
    /// Written as a varint, so a small count costs one byte, but a value of 2^63 or more takes the
    /// full 10 bytes.
    /// </summary>
    private ulong inOctets_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong InOctets {
      get { return inOctets_; }
      set {
        inOctets_ = value;
      }
    }

    /// <summary>Field number for the "out_octets" field.</summary>
    public const int OutOctetsFieldNumber = 6;
    private ulong outOctets_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong OutOctets {
      get { return outOctets_; }
      set {
        outOctets_ = value;
      }
    }

    /// <summary>Field number for the "in_bytes_per_sec" field.</summary>
    public const int InBytesPerSecFieldNumber = 7;
    /// <summary>
    /// Written as a fixed 8-byte value whatever its size, which is why CalculateSize adds a
    /// constant 1 + 8 for each double.
    /// </summary>
    private double inBytesPerSec_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public double InBytesPerSec {
      get { return inBytesPerSec_; }
      set {
        inBytesPerSec_ = value;
      }
    }

    /// <summary>Field number for the "out_bytes_per_sec" field.</summary>
    public const int OutBytesPerSecFieldNumber = 8;
    private double outBytesPerSec_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public double OutBytesPerSec {
      get { return outBytesPerSec_; }
      set {
        outBytesPerSec_ = value;
      }
    }

    /// <summary>Field number for the "transmit_link_speed" field.</summary>
    public const int TransmitLinkSpeedFieldNumber = 9;
    /// <summary>
    /// Written as a signed varint without zigzag, so any negative value takes 10 bytes on the wire.
    /// </summary>
    private long transmitLinkSpeed_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long TransmitLinkSpeed {
      get { return transmitLinkSpeed_; }
      set {
        transmitLinkSpeed_ = value;
      }
    }

    /// <summary>Field number for the "receive_link_speed" field.</summary>
    public const int ReceiveLinkSpeedFieldNumber = 10;
    private long receiveLinkSpeed_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long ReceiveLinkSpeed {
      get { return receiveLinkSpeed_; }
      set {
        receiveLinkSpeed_ = value;
      }
    }

    /// <summary>Field number for the "transmit_utilization" field.</summary>
    public const int TransmitUtilizationFieldNumber = 11;
    private double transmitUtilization_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public double TransmitUtilization {
      get { return transmitUtilization_; }
      set {
        transmitUtilization_ = value;
      }
    }

    /// <summary>Field number for the "receive_utilization" field.</summary>
    public const int ReceiveUtilizationFieldNumber = 12;
    private double receiveUtilization_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public double ReceiveUtilization {
      get { return receiveUtilization_; }
      set {
        receiveUtilization_ = value;
      }
    }

    /// <summary>Field number for the "mac_address" field.</summary>
    public const int MacAddressFieldNumber = 13;
    private string macAddress_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string MacAddress {
      get { return macAddress_; }
      set {
        macAddress_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ipv4_address" field.</summary>
    public const int Ipv4AddressFieldNumber = 14;
    private string ipv4Address_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Ipv4Address {
      get { return ipv4Address_; }
      set {
        ipv4Address_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ipv6_address" field.</summary>
    public const int Ipv6AddressFieldNumber = 15;
    private string ipv6Address_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Ipv6Address {
      get { return ipv6Address_; }
      set {
        ipv6Address_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "gateway" field.</summary>
    public const int GatewayFieldNumber = 16;
    private string gateway_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Gateway {
      get { return gateway_; }
      set {
        gateway_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "dns_servers" field.</summary>
    public const int DnsServersFieldNumber = 17;
    private string dnsServers_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string DnsServers {
      get { return dnsServers_; }
      set {
        dnsServers_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "media_type" field.</summary>
    public const int MediaTypeFieldNumber = 18;
    private string mediaType_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string MediaType {
      get { return mediaType_; }
      set {
        mediaType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "mtu" field.</summary>
    public const int MtuFieldNumber = 19;
    /// <summary>
    /// Field 19 has a tag above 127, so it costs a 2-byte tag plus a varint value; 1500 encodes as
    /// 2 + 2 = 4 bytes.
    /// </summary>
    private uint mtu_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint Mtu {
      get { return mtu_; }
      set {
        mtu_ = value;
      }
    }

    /// <summary>Field number for the "in_errors" field.</summary>
    public const int InErrorsFieldNumber = 20;
    private ulong inErrors_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong InErrors {
      get { return inErrors_; }
      set {
        inErrors_ = value;
      }
    }

    /// <summary>Field number for the "out_errors" field.</summary>
    public const int OutErrorsFieldNumber = 21;
    private ulong outErrors_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong OutErrors {
      get { return outErrors_; }
      set {
        outErrors_ = value;
      }
    }

    /// <summary>Field number for the "in_discards" field.</summary>
    public const int InDiscardsFieldNumber = 22;
    private ulong inDiscards_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong InDiscards {
      get { return inDiscards_; }
      set {
        inDiscards_ = value;
      }
    }

    /// <summary>Field number for the "out_discards" field.</summary>
    public const int OutDiscardsFieldNumber = 23;
    private ulong outDiscards_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong OutDiscards {
      get { return outDiscards_; }
      set {
        outDiscards_ = value;
      }
    }

    /// <summary>Field number for the "in_ucast_pkts" field.</summary>
    public const int InUcastPktsFieldNumber = 24;
    private ulong inUcastPkts_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong InUcastPkts {
      get { return inUcastPkts_; }
      set {
        inUcastPkts_ = value;
      }
    }

    /// <summary>Field number for the "out_ucast_pkts" field.</summary>
    public const int OutUcastPktsFieldNumber = 25;
    private ulong outUcastPkts_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong OutUcastPkts {
      get { return outUcastPkts_; }
      set {
        outUcastPkts_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // The "as" cast turns an object of any other type into null, which the typed overload
      // answers with false.
      return Equals(other as AdapterSnapshotProto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(AdapterSnapshotProto other) {
      // Null is never equal, and the same instance is equal without checking any field.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared in field-number order and the first difference ends the check; strings
      // compare by ordinal value.
      if (InterfaceIndex != other.InterfaceIndex) return false;
      if (Name != other.Name) return false;
      if (Description != other.Description) return false;
      if (OperStatus != other.OperStatus) return false;
      if (InOctets != other.InOctets) return false;
      if (OutOctets != other.OutOctets) return false;
      // Doubles are compared by their bit patterns: two NaN with the same bits are equal here,
      // while 0.0 and -0.0 are not, unlike the == operator.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(InBytesPerSec, other.InBytesPerSec)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(OutBytesPerSec, other.OutBytesPerSec)) return false;
      if (TransmitLinkSpeed != other.TransmitLinkSpeed) return false;
      if (ReceiveLinkSpeed != other.ReceiveLinkSpeed) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(TransmitUtilization, other.TransmitUtilization)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ReceiveUtilization, other.ReceiveUtilization)) return false;
      if (MacAddress != other.MacAddress) return false;
      if (Ipv4Address != other.Ipv4Address) return false;
      if (Ipv6Address != other.Ipv6Address) return false;
      if (Gateway != other.Gateway) return false;
      if (DnsServers != other.DnsServers) return false;
      if (MediaType != other.MediaType) return false;
      if (Mtu != other.Mtu) return false;
      if (InErrors != other.InErrors) return false;
      if (OutErrors != other.OutErrors) return false;
      if (InDiscards != other.InDiscards) return false;
      if (OutDiscards != other.OutDiscards) return false;
      if (InUcastPkts != other.InUcastPkts) return false;
      if (OutUcastPkts != other.OutUcastPkts) return false;
      // The static object.Equals treats two null sets as equal and otherwise defers to the set's
      // own comparison.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that is not at its default. Skipping
      // defaults keeps a zero field and an unset field hashing alike, which matches Equals because
      // both read as the same value.
      int hash = 1;
      if (InterfaceIndex != 0) hash ^= InterfaceIndex.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (Description.Length != 0) hash ^= Description.GetHashCode();
      if (OperStatus.Length != 0) hash ^= OperStatus.GetHashCode();
      if (InOctets != 0UL) hash ^= InOctets.GetHashCode();
      if (OutOctets != 0UL) hash ^= OutOctets.GetHashCode();
      // The double hashes use the same bitwise comparer as Equals, so NaN values with identical
      // bits hash alike; -0.0 passes the != 0D test as zero and is left out.
      if (InBytesPerSec != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(InBytesPerSec);
      if (OutBytesPerSec != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(OutBytesPerSec);
      if (TransmitLinkSpeed != 0L) hash ^= TransmitLinkSpeed.GetHashCode();
      if (ReceiveLinkSpeed != 0L) hash ^= ReceiveLinkSpeed.GetHashCode();
      if (TransmitUtilization != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(TransmitUtilization);
      if (ReceiveUtilization != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ReceiveUtilization);
      if (MacAddress.Length != 0) hash ^= MacAddress.GetHashCode();
      if (Ipv4Address.Length != 0) hash ^= Ipv4Address.GetHashCode();
      if (Ipv6Address.Length != 0) hash ^= Ipv6Address.GetHashCode();
      if (Gateway.Length != 0) hash ^= Gateway.GetHashCode();
      if (DnsServers.Length != 0) hash ^= DnsServers.GetHashCode();
      if (MediaType.Length != 0) hash ^= MediaType.GetHashCode();
      if (Mtu != 0) hash ^= Mtu.GetHashCode();
      if (InErrors != 0UL) hash ^= InErrors.GetHashCode();
      if (OutErrors != 0UL) hash ^= OutErrors.GetHashCode();
      if (InDiscards != 0UL) hash ^= InDiscards.GetHashCode();
      if (OutDiscards != 0UL) hash ^= OutDiscards.GetHashCode();
      if (InUcastPkts != 0UL) hash ^= InUcastPkts.GetHashCode();
      if (OutUcastPkts != 0UL) hash ^= OutUcastPkts.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces the JSON text the runtime uses for diagnostics; it is also what the debugger
      // display shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage hands control back to InternalWriteTo below through the IBufferMessage
      // interface.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is (field number << 3) | wire type: 8 is field 1 with wire type 0 (varint).
      // Fields are written in field-number order.
      if (InterfaceIndex != 0) {
        output.WriteRawTag(8);
        output.WriteUInt32(InterfaceIndex);
      }
      if (Name.Length != 0) {
        // 18 is field 2 with wire type 2 (length-delimited), so the string goes out as a byte
        // length followed by its UTF-8 bytes.
        output.WriteRawTag(18);
        output.WriteString(Name);
      }
      if (Description.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Description);
      }
      if (OperStatus.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(OperStatus);
      }
      if (InOctets != 0UL) {
        output.WriteRawTag(40);
        output.WriteUInt64(InOctets);
      }
      if (OutOctets != 0UL) {
        output.WriteRawTag(48);
        output.WriteUInt64(OutOctets);
      }
      // -0.0 compares equal to 0D here, so it is not written and reads back as 0.0.
      if (InBytesPerSec != 0D) {
        // 57 is field 7 with wire type 1 (fixed 64-bit), matching the 8-byte double.
        output.WriteRawTag(57);
        output.WriteDouble(InBytesPerSec);
      }
      if (OutBytesPerSec != 0D) {
        output.WriteRawTag(65);
        output.WriteDouble(OutBytesPerSec);
      }
      if (TransmitLinkSpeed != 0L) {
        output.WriteRawTag(72);
        output.WriteInt64(TransmitLinkSpeed);
      }
      if (ReceiveLinkSpeed != 0L) {
        output.WriteRawTag(80);
        output.WriteInt64(ReceiveLinkSpeed);
      }
      if (TransmitUtilization != 0D) {
        output.WriteRawTag(89);
        output.WriteDouble(TransmitUtilization);
      }
      if (ReceiveUtilization != 0D) {
        output.WriteRawTag(97);
        output.WriteDouble(ReceiveUtilization);
      }
      if (MacAddress.Length != 0) {
        output.WriteRawTag(106);
        output.WriteString(MacAddress);
      }
      if (Ipv4Address.Length != 0) {
        output.WriteRawTag(114);
        output.WriteString(Ipv4Address);
      }
      if (Ipv6Address.Length != 0) {
        output.WriteRawTag(122);
        output.WriteString(Ipv6Address);
      }
      if (Gateway.Length != 0) {
        // Field 16's tag is (16 << 3) | 2 = 130, which needs two varint bytes: the low seven bits
        // (2) with the continuation bit give 130, then 130 >> 7 gives 1.
        output.WriteRawTag(130, 1);
        output.WriteString(Gateway);
      }
      if (DnsServers.Length != 0) {
        output.WriteRawTag(138, 1);
        output.WriteString(DnsServers);
      }
      if (MediaType.Length != 0) {
        output.WriteRawTag(146, 1);
        output.WriteString(MediaType);
      }
      if (Mtu != 0) {
        output.WriteRawTag(152, 1);
        output.WriteUInt32(Mtu);
      }
      if (InErrors != 0UL) {
        output.WriteRawTag(160, 1);
        output.WriteUInt64(InErrors);
      }
      if (OutErrors != 0UL) {
        output.WriteRawTag(168, 1);
        output.WriteUInt64(OutErrors);
      }
      if (InDiscards != 0UL) {
        output.WriteRawTag(176, 1);
        output.WriteUInt64(InDiscards);
      }
      if (OutDiscards != 0UL) {
        output.WriteRawTag(184, 1);
        output.WriteUInt64(OutDiscards);
      }
      if (InUcastPkts != 0UL) {
        output.WriteRawTag(192, 1);
        output.WriteUInt64(InUcastPkts);
      }
      if (OutUcastPkts != 0UL) {
        output.WriteRawTag(200, 1);
        output.WriteUInt64(OutUcastPkts);
      }
      // Unknown fields go out after all known fields, so re-serializing a parsed message can place
      // them in a different order from the input.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Must add exactly the bytes InternalWriteTo emits, because callers size buffers from this
      // total. Fields 1–15 cost a 1-byte tag and fields 16–25 a 2-byte tag, matching the
      // WriteRawTag calls. For example, Name "eth0" adds 1 + (1 length byte + 4) = 6.
      int size = 0;
      if (InterfaceIndex != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(InterfaceIndex);
      }
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (Description.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Description);
      }
      if (OperStatus.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(OperStatus);
      }
      if (InOctets != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(InOctets);
      }
      if (OutOctets != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(OutOctets);
      }
      if (InBytesPerSec != 0D) {
        // A double always costs its 1-byte tag plus 8 fixed bytes, whatever its value.
        size += 1 + 8;
      }
      if (OutBytesPerSec != 0D) {
        size += 1 + 8;
      }
      if (TransmitLinkSpeed != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(TransmitLinkSpeed);
      }
      if (ReceiveLinkSpeed != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(ReceiveLinkSpeed);
      }
      if (TransmitUtilization != 0D) {
        size += 1 + 8;
      }
      if (ReceiveUtilization != 0D) {
        size += 1 + 8;
      }
      if (MacAddress.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MacAddress);
      }
      if (Ipv4Address.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Ipv4Address);
      }
      if (Ipv6Address.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Ipv6Address);
      }
      if (Gateway.Length != 0) {
        // The leading 2 is the two-byte tag that WriteRawTag(130, 1) writes for field 16.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Gateway);
      }
      if (DnsServers.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(DnsServers);
      }
      if (MediaType.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(MediaType);
      }
      if (Mtu != 0) {
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(Mtu);
      }
      if (InErrors != 0UL) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(InErrors);
      }
      if (OutErrors != 0UL) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(OutErrors);
      }
      if (InDiscards != 0UL) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(InDiscards);
      }
      if (OutDiscards != 0UL) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(OutDiscards);
      }
      if (InUcastPkts != 0UL) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(InUcastPkts);
      }
      if (OutUcastPkts != 0UL) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(OutUcastPkts);
      }
      if (_unknownFields != null) {
        // Adds the exact encoded size of the kept unknown fields, which InternalWriteTo writes
        // after the known fields.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(AdapterSnapshotProto other) {
      // Merging null leaves this message unchanged rather than throwing.
      if (other == null) {
        return;
      }
      // Only non-default values in other overwrite this message, so a merge cannot clear a field.
      // If this Mtu is 1500 and other.Mtu is 0, Mtu stays 1500.
      if (other.InterfaceIndex != 0) {
        InterfaceIndex = other.InterfaceIndex;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.Description.Length != 0) {
        Description = other.Description;
      }
      if (other.OperStatus.Length != 0) {
        OperStatus = other.OperStatus;
      }
      if (other.InOctets != 0UL) {
        InOctets = other.InOctets;
      }
      if (other.OutOctets != 0UL) {
        OutOctets = other.OutOctets;
      }
      if (other.InBytesPerSec != 0D) {
        InBytesPerSec = other.InBytesPerSec;
      }
      if (other.OutBytesPerSec != 0D) {
        OutBytesPerSec = other.OutBytesPerSec;
      }
      if (other.TransmitLinkSpeed != 0L) {
        TransmitLinkSpeed = other.TransmitLinkSpeed;
      }
      if (other.ReceiveLinkSpeed != 0L) {
        ReceiveLinkSpeed = other.ReceiveLinkSpeed;
      }
      if (other.TransmitUtilization != 0D) {
        TransmitUtilization = other.TransmitUtilization;
      }
      if (other.ReceiveUtilization != 0D) {
        ReceiveUtilization = other.ReceiveUtilization;
      }
      if (other.MacAddress.Length != 0) {
        MacAddress = other.MacAddress;
      }
      if (other.Ipv4Address.Length != 0) {
        Ipv4Address = other.Ipv4Address;
      }
      if (other.Ipv6Address.Length != 0) {
        Ipv6Address = other.Ipv6Address;
      }
      if (other.Gateway.Length != 0) {
        Gateway = other.Gateway;
      }
      if (other.DnsServers.Length != 0) {
        DnsServers = other.DnsServers;
      }
      if (other.MediaType.Length != 0) {
        MediaType = other.MediaType;
      }
      if (other.Mtu != 0) {
        Mtu = other.Mtu;
      }
      if (other.InErrors != 0UL) {
        InErrors = other.InErrors;
      }
      if (other.OutErrors != 0UL) {
        OutErrors = other.OutErrors;
      }
      if (other.InDiscards != 0UL) {
        InDiscards = other.InDiscards;
      }
      if (other.OutDiscards != 0UL) {
        OutDiscards = other.OutDiscards;
      }
      if (other.InUcastPkts != 0UL) {
        InUcastPkts = other.InUcastPkts;
      }
      if (other.OutUcastPkts != 0UL) {
        OutUcastPkts = other.OutUcastPkts;
      }
      // Combines both unknown-field sets, so fields kept from either message survive the merge.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage calls back into InternalMergeFrom through IBufferMessage, which reads
      // fields into this existing instance.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag hold the wire type, and type 4 marks the end of a group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed below is kept, including a known field number that arrives with
            // another wire type. For example, field 1 sent length-delimited has tag 10 and goes
            // here instead of into InterfaceIndex.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Each case overwrites its field, so when a field number appears more than once in the
          // input, the last value read wins.
          case 8: {
            InterfaceIndex = input.ReadUInt32();
            break;
          }
          case 18: {
            Name = input.ReadString();
            break;
          }
          case 26: {
            Description = input.ReadString();
            break;
          }
          case 34: {
            OperStatus = input.ReadString();
            break;
          }
          case 40: {
            InOctets = input.ReadUInt64();
            break;
          }
          case 48: {
            OutOctets = input.ReadUInt64();
            break;
          }
          // 57 only matches field 7 when it arrives as fixed 64-bit; any other wire type for it
          // goes to the unknown fields.
          case 57: {
            InBytesPerSec = input.ReadDouble();
            break;
          }
          case 65: {
            OutBytesPerSec = input.ReadDouble();
            break;
          }
          case 72: {
            TransmitLinkSpeed = input.ReadInt64();
            break;
          }
          case 80: {
            ReceiveLinkSpeed = input.ReadInt64();
            break;
          }
          case 89: {
            TransmitUtilization = input.ReadDouble();
            break;
          }
          case 97: {
            ReceiveUtilization = input.ReadDouble();
            break;
          }
          case 106: {
            MacAddress = input.ReadString();
            break;
          }
          case 114: {
            Ipv4Address = input.ReadString();
            break;
          }
          case 122: {
            Ipv6Address = input.ReadString();
            break;
          }
          // ReadTag returns the decoded varint, so the two bytes 130, 1 written for field 16 come
          // back as the single value 130.
          case 130: {
            Gateway = input.ReadString();
            break;
          }
          case 138: {
            DnsServers = input.ReadString();
            break;
          }
          case 146: {
            MediaType = input.ReadString();
            break;
          }
          case 152: {
            // 152 is (19 << 3) | 0, the varint tag for field 19; the tags from here on follow the
            // same pattern up to 200 for field 25.
            Mtu = input.ReadUInt32();
            break;
          }
          case 160: {
            InErrors = input.ReadUInt64();
            break;
          }
          case 168: {
            OutErrors = input.ReadUInt64();
            break;
          }
          case 176: {
            InDiscards = input.ReadUInt64();
            break;
          }
          case 184: {
            OutDiscards = input.ReadUInt64();
            break;
          }
          case 192: {
            InUcastPkts = input.ReadUInt64();
            break;
          }
          case 200: {
            OutUcastPkts = input.ReadUInt64();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
