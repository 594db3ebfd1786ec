/*
 * Defines three protobuf messages: a DNS log request that filters by process id, process name, a
 * limit and a flagged-only switch; a response that carries repeated DNS query messages and
 * optional stats; and a latency sample with a timestamp and two round-trip times. Each type
 * serializes through IBufferMessage, so WriteTo and MergeFrom(CodedInputStream) hand the message
 * to the stream, which calls back into InternalWriteTo or InternalMergeFrom. Fields at their
 * default value (zero, empty string, false or null) are left out of writing, sizing, hashing and
 * merging. Tags a type does not recognise go into an unknown-field set and are written back after
 * the known fields.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace BrariRo.Grpc
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class DnsLogRequest : IMessage<DnsLogRequest>, IMessage, IEquatable<DnsLogRequest>, IDeepCloneable<DnsLogRequest>, IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory makes an empty request, which parsing then fills through
        /// InternalMergeFrom.
        /// </summary>
        private static readonly MessageParser<DnsLogRequest> _parser = new MessageParser<DnsLogRequest>(() => new DnsLogRequest());
        /// <summary>
        /// Stays null until an unrecognised field is read, so messages with no unknown data
        /// allocate nothing extra.
        /// </summary>
        private UnknownFieldSet? _unknownFields;

        /// <summary>
        /// A wire tag is the field number shifted left by three, OR'd with the wire type: Pid is
        /// (1&lt;&lt;3)|0 = 8, ProcessName (2&lt;&lt;3)|2 = 18, Limit (3&lt;&lt;3)|0 = 24 and
        /// FlaggedOnly (4&lt;&lt;3)|0 = 32, matching the switch cases below.
        /// </summary>
        public const int PidFieldNumber = 1;
        public const int ProcessNameFieldNumber = 2;
        public const int LimitFieldNumber = 3;
        public const int FlaggedOnlyFieldNumber = 4;

        private int pid_;
        /// <summary>
        /// Starts as an empty string, so the Length checks in hashing, sizing and writing never
        /// meet null.
        /// </summary>
        private string processName_ = "";
        private uint limit_;
        private bool flaggedOnly_;

        public static MessageParser<DnsLogRequest> Parser => _parser;
        /// <summary>
        /// Looks up the descriptor by position 42 in the shared file descriptor's message list, so
        /// it depends on the order of messages there.
        /// </summary>
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[42];
        MessageDescriptor IMessage.Descriptor => Descriptor;

        public DnsLogRequest() { }

        /// <summary>
        /// Every field here is a value type or an immutable string, so the copy is field by field,
        /// and only the unknown set is cloned.
        /// </summary>
        public DnsLogRequest(DnsLogRequest other) : this()
        {
            pid_ = other.pid_;
            processName_ = other.processName_;
            limit_ = other.limit_;
            flaggedOnly_ = other.flaggedOnly_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public DnsLogRequest Clone() => new DnsLogRequest(this);

        public int Pid
        {
            get => pid_;
            set => pid_ = value;
        }

        public string ProcessName
        {
            get => processName_;
            // CheckNotNull throws on null, which keeps the empty-string default as the only
            // "unset" value.
            set => processName_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        public uint Limit
        {
            get => limit_;
            set => limit_ = value;
        }

        public bool FlaggedOnly
        {
            get => flaggedOnly_;
            set => flaggedOnly_ = value;
        }

        public override bool Equals(object? other) => Equals(other as DnsLogRequest);

        /// <summary>
        /// Compares every field and then the unknown fields, so two requests that differ only in an
        /// unrecognised field are unequal.
        /// </summary>
        public bool Equals(DnsLogRequest? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Pid != other.Pid) return false;
            if (ProcessName != other.ProcessName) return false;
            if (Limit != other.Limit) return false;
            if (FlaggedOnly != other.FlaggedOnly) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts at 1 and XORs in only non-default fields, so a request with Pid 0 hashes the same
        /// as one where Pid was never set.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            if (Pid != 0) hash ^= Pid.GetHashCode();
            if (ProcessName.Length != 0) hash ^= ProcessName.GetHashCode();
            if (Limit != 0) hash ^= Limit.GetHashCode();
            if (FlaggedOnly) hash ^= FlaggedOnly.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        /// <summary>
        /// Writes fields in field-number order, each as a tag followed by its value, and skips
        /// defaults, so a reader that finds no Pid reads it as 0.
        /// </summary>
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Pid != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(Pid);
            }
            if (ProcessName.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(ProcessName);
            }
            if (Limit != 0)
            {
                output.WriteRawTag(24);
                output.WriteUInt32(Limit);
            }
            if (FlaggedOnly)
            {
                output.WriteRawTag(32);
                output.WriteBool(FlaggedOnly);
            }
            // Writing unknown fields last lets unrecognised data survive a parse followed by a
            // write.
            _unknownFields?.WriteTo(ref output);
        }

        /// <summary>
        /// Must match InternalWriteTo byte for byte. Every tag here is below 128, so each takes one
        /// byte, and a bool is always 2 bytes. For example, Pid 300 gives 1 + 2 = 3 bytes, while a
        /// negative Pid such as -1 is a 10-byte varint, 11 in total.
        /// </summary>
        public int CalculateSize()
        {
            int size = 0;
            if (Pid != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Pid);
            if (ProcessName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ProcessName);
            if (Limit != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(Limit);
            if (FlaggedOnly) size += 2;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        /// <summary>
        /// A scalar is overwritten only when the other side holds a non-default value: merging a
        /// request with Pid 0 keeps the current Pid, and a merge cannot set FlaggedOnly back to
        /// false.
        /// </summary>
        public void MergeFrom(DnsLogRequest? other)
        {
            if (other is null) return;
            if (other.Pid != 0) Pid = other.Pid;
            if (other.ProcessName.Length != 0) ProcessName = other.ProcessName;
            if (other.Limit != 0) Limit = other.Limit;
            if (other.FlaggedOnly) FlaggedOnly = other.FlaggedOnly;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // A tag of 0 means the input has run out, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // The low three bits are the wire type. Type 4 is an end-group marker, which
                // returns control to the caller that is reading an enclosing group.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 8:
                        Pid = input.ReadInt32();
                        break;
                    case 18:
                        ProcessName = input.ReadString();
                        break;
                    case 24:
                        Limit = input.ReadUInt32();
                        break;
                    case 32:
                        FlaggedOnly = input.ReadBool();
                        break;
                    default:
                        // A tag that matches no case, including a known field number with an
                        // unexpected wire type such as 10 for field 1, is kept as unknown data
                        // rather than rejected.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class DnsLogResponse : IMessage<DnsLogResponse>, IMessage, IEquatable<DnsLogResponse>, IDeepCloneable<DnsLogResponse>, IBufferMessage
    {
        private static readonly MessageParser<DnsLogResponse> _parser = new MessageParser<DnsLogResponse>(() => new DnsLogResponse());
        /// <summary>
        /// Codec for field 1, tag (1&lt;&lt;3)|2 = 10, so each query is written length-delimited
        /// with its own tag.
        /// </summary>
        private static readonly FieldCodec<DnsQueryProto> _repeated_queries_codec = FieldCodec.ForMessage(10u, DnsQueryProto.Parser);
        private UnknownFieldSet? _unknownFields;

        public const int QueriesFieldNumber = 1;
        public const int StatsFieldNumber = 2;

        /// <summary>
        /// Readonly and never null. Queries returns this list itself, so callers change the
        /// contents directly and there is no setter.
        /// </summary>
        private readonly RepeatedField<DnsQueryProto> queries_ = new RepeatedField<DnsQueryProto>();
        /// <summary>
        /// Null means the stats are absent. An empty stats object differs from null, because it is
        /// still written as tag 18 with a zero length.
        /// </summary>
        private DnsStatsProto? stats_;

        public static MessageParser<DnsLogResponse> Parser => _parser;
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[43];
        MessageDescriptor IMessage.Descriptor => Descriptor;

        public DnsLogResponse() { }

        /// <summary>
        /// The list and the stats are cloned rather than shared, so adding to the copy's Queries
        /// does not touch the original.
        /// </summary>
        public DnsLogResponse(DnsLogResponse other) : this()
        {
            queries_ = other.queries_.Clone();
            stats_ = other.stats_?.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public DnsLogResponse Clone() => new DnsLogResponse(this);

        public RepeatedField<DnsQueryProto> Queries => queries_;

        public DnsStatsProto? Stats
        {
            get => stats_;
            set => stats_ = value;
        }

        public override bool Equals(object? other) => Equals(other as DnsLogResponse);

        public bool Equals(DnsLogResponse? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(other, this)) return true;
            // RepeatedField equality compares elements in order, so the same queries in a
            // different order are unequal.
            if (!queries_.Equals(other.queries_)) return false;
            if (!Equals(Stats, other.Stats)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            // The list hash is always mixed in, even when the list is empty.
            hash ^= queries_.GetHashCode();
            if (stats_ != null) hash ^= Stats!.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // An empty list writes nothing. Otherwise each element gets tag 10, a length and its
            // body.
            queries_.WriteTo(ref output, _repeated_queries_codec);
            if (stats_ != null)
            {
                output.WriteRawTag(18);
                output.WriteMessage(Stats);
            }
            _unknownFields?.WriteTo(ref output);
        }

        public int CalculateSize()
        {
            int size = 0;
            size += queries_.CalculateSize(_repeated_queries_codec);
            // One tag byte plus ComputeMessageSize, which counts the length prefix and the body.
            if (stats_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Stats);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        public void MergeFrom(DnsLogResponse? other)
        {
            if (other is null) return;
            // Appends rather than replaces: merging a response with 2 queries into one with 3
            // leaves 5.
            queries_.Add(other.queries_);
            if (other.stats_ != null)
            {
                // Creates an empty stats object first so the merge copies the other's values
                // instead of sharing its instance.
                if (stats_ == null) Stats = new DnsStatsProto();
                Stats!.MergeFrom(other.Stats);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10:
                        // AddEntriesFrom appends, so tag 10 appearing several times adds up to the
                        // full list.
                        queries_.AddEntriesFrom(ref input, _repeated_queries_codec);
                        break;
                    case 18:
                        // If tag 18 appears twice, the second occurrence merges into the stats
                        // already read instead of replacing them.
                        if (stats_ == null) Stats = new DnsStatsProto();
                        input.ReadMessage(Stats);
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class LatencySampleProto : IMessage<LatencySampleProto>, IMessage, IEquatable<LatencySampleProto>, IDeepCloneable<LatencySampleProto>, IBufferMessage
    {
        private static readonly MessageParser<LatencySampleProto> _parser = new MessageParser<LatencySampleProto>(() => new LatencySampleProto());
        private UnknownFieldSet? _unknownFields;

        /// <summary>
        /// Tags: TimestampUtcMs is (1&lt;&lt;3)|0 = 8, a varint. The two RTTs are (2&lt;&lt;3)|1 =
        /// 17 and (3&lt;&lt;3)|1 = 25, both fixed 8-byte doubles.
        /// </summary>
        public const int TimestampUtcMsFieldNumber = 1;
        public const int GatewayRttMsFieldNumber = 2;
        public const int TargetRttMsFieldNumber = 3;

        private long timestampUtcMs_;
        private double gatewayRttMs_;
        private double targetRttMs_;

        public static MessageParser<LatencySampleProto> Parser => _parser;
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[44];
        MessageDescriptor IMessage.Descriptor => Descriptor;

        public LatencySampleProto() { }

        public LatencySampleProto(LatencySampleProto other) : this()
        {
            timestampUtcMs_ = other.timestampUtcMs_;
            gatewayRttMs_ = other.gatewayRttMs_;
            targetRttMs_ = other.targetRttMs_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public LatencySampleProto Clone() => new LatencySampleProto(this);

        public long TimestampUtcMs
        {
            get => timestampUtcMs_;
            set => timestampUtcMs_ = value;
        }

        public double GatewayRttMs
        {
            get => gatewayRttMs_;
            set => gatewayRttMs_ = value;
        }

        public double TargetRttMs
        {
            get => targetRttMs_;
            set => targetRttMs_ = value;
        }

        public override bool Equals(object? other) => Equals(other as LatencySampleProto);

        public bool Equals(LatencySampleProto? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (TimestampUtcMs != other.TimestampUtcMs) return false;
            // The bitwise comparer treats NaN as equal to a NaN with the same bits, and treats 0.0
            // and -0.0 as different.
            if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(GatewayRttMs, other.GatewayRttMs)) return false;
            if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(TargetRttMs, other.TargetRttMs)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            if (TimestampUtcMs != 0L) hash ^= TimestampUtcMs.GetHashCode();
            // -0.0 == 0d is true, so a negative zero counts as default and is skipped here, just
            // as in writing, sizing and merging.
            if (GatewayRttMs != 0d) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(GatewayRttMs);
            if (TargetRttMs != 0d) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(TargetRttMs);
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (TimestampUtcMs != 0L)
            {
                output.WriteRawTag(8);
                output.WriteInt64(TimestampUtcMs);
            }
            // A NaN round-trip time fails != 0d only if it is not zero, so NaN is written. A -0.0
            // is not written and reads back as 0.0.
            if (GatewayRttMs != 0d)
            {
                output.WriteRawTag(17);
                output.WriteDouble(GatewayRttMs);
            }
            if (TargetRttMs != 0d)
            {
                output.WriteRawTag(25);
                output.WriteDouble(TargetRttMs);
            }
            _unknownFields?.WriteTo(ref output);
        }

        public int CalculateSize()
        {
            int size = 0;
            // The timestamp is a varint, so a negative value costs 10 bytes plus the tag.
            if (TimestampUtcMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(TimestampUtcMs);
            // 9 bytes is one tag byte plus the 8-byte fixed64 double.
            if (GatewayRttMs != 0d) size += 9;
            if (TargetRttMs != 0d) size += 9;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        public void MergeFrom(LatencySampleProto? other)
        {
            if (other is null) return;
            if (other.TimestampUtcMs != 0L) TimestampUtcMs = other.TimestampUtcMs;
            // A round-trip time of 0.0 in the other sample cannot clear a value already set here.
            if (other.GatewayRttMs != 0d) GatewayRttMs = other.GatewayRttMs;
            if (other.TargetRttMs != 0d) TargetRttMs = other.TargetRttMs;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // An end-group wire type ends this message's read early, as in the other two
                // types.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 8:
                        TimestampUtcMs = input.ReadInt64();
                        break;
                    case 17:
                        GatewayRttMs = input.ReadDouble();
                        break;
                    case 25:
                        TargetRttMs = input.ReadDouble();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
