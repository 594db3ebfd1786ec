using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace BrariRo.Grpc;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class ConnectionSnapshotProto : IMessage<ConnectionSnapshotProto>, IBufferMessage
{
    private static readonly MessageParser<ConnectionSnapshotProto> _parser = new(() => new ConnectionSnapshotProto());
    private UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<ConnectionSnapshotProto> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[4];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ConnectionSnapshotProto()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ConnectionSnapshotProto(ConnectionSnapshotProto other) : this()
    {
        id_ = other.id_;
        protocol_ = other.protocol_;
        localAddress_ = other.localAddress_;
        localPort_ = other.localPort_;
        remoteAddress_ = other.remoteAddress_;
        remotePort_ = other.remotePort_;
        state_ = other.state_;
        pid_ = other.pid_;
        processName_ = other.processName_;
        processPath_ = other.processPath_;
        direction_ = other.direction_;
        bytesSent_ = other.bytesSent_;
        bytesReceived_ = other.bytesReceived_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ConnectionSnapshotProto Clone() => new ConnectionSnapshotProto(this);

    public const int IdFieldNumber = 1;
    private string id_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Id
    {
        get => id_;
        set => id_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int ProtocolFieldNumber = 2;
    private string protocol_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Protocol
    {
        get => protocol_;
        set => protocol_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int LocalAddressFieldNumber = 3;
    private string localAddress_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string LocalAddress
    {
        get => localAddress_;
        set => localAddress_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int LocalPortFieldNumber = 4;
    private uint localPort_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint LocalPort
    {
        get => localPort_;
        set => localPort_ = value;
    }

    public const int RemoteAddressFieldNumber = 5;
    private string remoteAddress_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string RemoteAddress
    {
        get => remoteAddress_;
        set => remoteAddress_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int RemotePortFieldNumber = 6;
    private uint remotePort_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint RemotePort
    {
        get => remotePort_;
        set => remotePort_ = value;
    }

    public const int StateFieldNumber = 7;
    private string state_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string State
    {
        get => state_;
        set => state_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int PidFieldNumber = 8;
    private uint pid_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint Pid
    {
        get => pid_;
        set => pid_ = value;
    }

    public const int ProcessNameFieldNumber = 9;
    private string processName_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string ProcessName
    {
        get => processName_;
        set => processName_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int ProcessPathFieldNumber = 10;
    private string processPath_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string ProcessPath
    {
        get => processPath_;
        set => processPath_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int DirectionFieldNumber = 11;
    private string direction_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Direction
    {
        get => direction_;
        set => direction_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public const int BytesSentFieldNumber = 12;
    private long bytesSent_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public long BytesSent
    {
        get => bytesSent_;
        set => bytesSent_ = value;
    }

    public const int BytesReceivedFieldNumber = 13;
    private long bytesReceived_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public long BytesReceived
    {
        get => bytesReceived_;
        set => bytesReceived_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as ConnectionSnapshotProto);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(ConnectionSnapshotProto other)
    {
        if (ReferenceEquals(other, null)) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Id != other.Id) return false;
        if (Protocol != other.Protocol) return false;
        if (LocalAddress != other.LocalAddress) return false;
        if (LocalPort != other.LocalPort) return false;
        if (RemoteAddress != other.RemoteAddress) return false;
        if (RemotePort != other.RemotePort) return false;
        if (State != other.State) return false;
        if (Pid != other.Pid) return false;
        if (ProcessName != other.ProcessName) return false;
        if (ProcessPath != other.ProcessPath) return false;
        if (Direction != other.Direction) return false;
        if (BytesSent != other.BytesSent) return false;
        if (BytesReceived != other.BytesReceived) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (Id.Length != 0) hash ^= Id.GetHashCode();
        if (Protocol.Length != 0) hash ^= Protocol.GetHashCode();
        if (LocalAddress.Length != 0) hash ^= LocalAddress.GetHashCode();
        if (LocalPort != 0) hash ^= LocalPort.GetHashCode();
        if (RemoteAddress.Length != 0) hash ^= RemoteAddress.GetHashCode();
        if (RemotePort != 0) hash ^= RemotePort.GetHashCode();
        if (State.Length != 0) hash ^= State.GetHashCode();
        if (Pid != 0) hash ^= Pid.GetHashCode();
        if (ProcessName.Length != 0) hash ^= ProcessName.GetHashCode();
        if (ProcessPath.Length != 0) hash ^= ProcessPath.GetHashCode();
        if (Direction.Length != 0) hash ^= Direction.GetHashCode();
        if (BytesSent != 0L) hash ^= BytesSent.GetHashCode();
        if (BytesReceived != 0L) hash ^= BytesReceived.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Id.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        if (Protocol.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(Protocol);
        }
        if (LocalAddress.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(LocalAddress);
        }
        if (LocalPort != 0)
        {
            output.WriteRawTag(32);
            output.WriteUInt32(LocalPort);
        }
        if (RemoteAddress.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(RemoteAddress);
        }
        if (RemotePort != 0)
        {
            output.WriteRawTag(48);
            output.WriteUInt32(RemotePort);
        }
        if (State.Length != 0)
        {
            output.WriteRawTag(58);
            output.WriteString(State);
        }
        if (Pid != 0)
        {
            output.WriteRawTag(64);
            output.WriteUInt32(Pid);
        }
        if (ProcessName.Length != 0)
        {
            output.WriteRawTag(74);
            output.WriteString(ProcessName);
        }
        if (ProcessPath.Length != 0)
        {
            output.WriteRawTag(82);
            output.WriteString(ProcessPath);
        }
        if (Direction.Length != 0)
        {
            output.WriteRawTag(90);
            output.WriteString(Direction);
        }
        if (BytesSent != 0L)
        {
            output.WriteRawTag(96);
            output.WriteInt64(BytesSent);
        }
        if (BytesReceived != 0L)
        {
            output.WriteRawTag(104);
            output.WriteInt64(BytesReceived);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
        if (Protocol.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Protocol);
        if (LocalAddress.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(LocalAddress);
        if (LocalPort != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(LocalPort);
        if (RemoteAddress.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RemoteAddress);
        if (RemotePort != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(RemotePort);
        if (State.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(State);
        if (Pid != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(Pid);
        if (ProcessName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ProcessName);
        if (ProcessPath.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ProcessPath);
        if (Direction.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Direction);
        if (BytesSent != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(BytesSent);
        if (BytesReceived != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(BytesReceived);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(ConnectionSnapshotProto other)
    {
        if (other == null) return;
        if (other.Id.Length != 0) Id = other.Id;
        if (other.Protocol.Length != 0) Protocol = other.Protocol;
        if (other.LocalAddress.Length != 0) LocalAddress = other.LocalAddress;
        if (other.LocalPort != 0) LocalPort = other.LocalPort;
        if (other.RemoteAddress.Length != 0) RemoteAddress = other.RemoteAddress;
        if (other.RemotePort != 0) RemotePort = other.RemotePort;
        if (other.State.Length != 0) State = other.State;
        if (other.Pid != 0) Pid = other.Pid;
        if (other.ProcessName.Length != 0) ProcessName = other.ProcessName;
        if (other.ProcessPath.Length != 0) ProcessPath = other.ProcessPath;
        if (other.Direction.Length != 0) Direction = other.Direction;
        if (other.BytesSent != 0L) BytesSent = other.BytesSent;
        if (other.BytesReceived != 0L) BytesReceived = other.BytesReceived;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10:
                    Id = input.ReadString();
                    break;
                case 18:
                    Protocol = input.ReadString();
                    break;
                case 26:
                    LocalAddress = input.ReadString();
                    break;
                case 32:
                    LocalPort = input.ReadUInt32();
                    break;
                case 42:
                    RemoteAddress = input.ReadString();
                    break;
                case 48:
                    RemotePort = input.ReadUInt32();
                    break;
                case 58:
                    State = input.ReadString();
                    break;
                case 64:
                    Pid = input.ReadUInt32();
                    break;
                case 74:
                    ProcessName = input.ReadString();
                    break;
                case 82:
                    ProcessPath = input.ReadString();
                    break;
                case 90:
                    Direction = input.ReadString();
                    break;
                case 96:
                    BytesSent = input.ReadInt64();
                    break;
                case 104:
                    BytesReceived = input.ReadInt64();
                    break;
            }
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class ThroughputSampleProto : IMessage<ThroughputSampleProto>, IBufferMessage
{
    private static readonly MessageParser<ThroughputSampleProto> _parser = new(() => new ThroughputSampleProto());
    private UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<ThroughputSampleProto> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[5];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ThroughputSampleProto()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ThroughputSampleProto(ThroughputSampleProto other) : this()
    {
        timestamp_ = other.timestamp_;
        inBytesPerSec_ = other.inBytesPerSec_;
        outBytesPerSec_ = other.outBytesPerSec_;
        cpuPercent_ = other.cpuPercent_;
        memoryPercent_ = other.memoryPercent_;
        gpuPercent_ = other.gpuPercent_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ThroughputSampleProto Clone() => new ThroughputSampleProto(this);

    public const int TimestampFieldNumber = 1;
    private long timestamp_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public long Timestamp
    {
        get => timestamp_;
        set => timestamp_ = value;
    }

    public const int InBytesPerSecFieldNumber = 2;
    private double inBytesPerSec_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public double InBytesPerSec
    {
        get => inBytesPerSec_;
        set => inBytesPerSec_ = value;
    }

    public const int OutBytesPerSecFieldNumber = 3;
    private double outBytesPerSec_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public double OutBytesPerSec
    {
        get => outBytesPerSec_;
        set => outBytesPerSec_ = value;
    }

    public const int CpuPercentFieldNumber = 4;
    private double cpuPercent_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public double CpuPercent
    {
        get => cpuPercent_;
        set => cpuPercent_ = value;
    }

    public const int MemoryPercentFieldNumber = 5;
    private double memoryPercent_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public double MemoryPercent
    {
        get => memoryPercent_;
        set => memoryPercent_ = value;
    }

    public const int GpuPercentFieldNumber = 6;
    private double gpuPercent_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public double GpuPercent
    {
        get => gpuPercent_;
        set => gpuPercent_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as ThroughputSampleProto);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(ThroughputSampleProto other)
    {
        if (ReferenceEquals(other, null)) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Timestamp != other.Timestamp) return false;
        if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(InBytesPerSec, other.InBytesPerSec)) return false;
        if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(OutBytesPerSec, other.OutBytesPerSec)) return false;
        if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(CpuPercent, other.CpuPercent)) return false;
        if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(MemoryPercent, other.MemoryPercent)) return false;
        if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(GpuPercent, other.GpuPercent)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (Timestamp != 0L) hash ^= Timestamp.GetHashCode();
        if (InBytesPerSec != 0D) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(InBytesPerSec);
        if (OutBytesPerSec != 0D) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(OutBytesPerSec);
        if (CpuPercent != 0D) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(CpuPercent);
        if (MemoryPercent != 0D) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(MemoryPercent);
        if (GpuPercent != 0D) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(GpuPercent);
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Timestamp != 0L)
        {
            output.WriteRawTag(8);
            output.WriteInt64(Timestamp);
        }
        if (InBytesPerSec != 0D)
        {
            output.WriteRawTag(17);
            output.WriteDouble(InBytesPerSec);
        }
        if (OutBytesPerSec != 0D)
        {
            output.WriteRawTag(25);
            output.WriteDouble(OutBytesPerSec);
        }
        if (CpuPercent != 0D)
        {
            output.WriteRawTag(33);
            output.WriteDouble(CpuPercent);
        }
        if (MemoryPercent != 0D)
        {
            output.WriteRawTag(41);
            output.WriteDouble(MemoryPercent);
        }
        if (GpuPercent != 0D)
        {
            output.WriteRawTag(49);
            output.WriteDouble(GpuPercent);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (Timestamp != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(Timestamp);
        if (InBytesPerSec != 0D) size += 1 + 8;
        if (OutBytesPerSec != 0D) size += 1 + 8;
        if (CpuPercent != 0D) size += 1 + 8;
        if (MemoryPercent != 0D) size += 1 + 8;
        if (GpuPercent != 0D) size += 1 + 8;
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(ThroughputSampleProto other)
    {
        if (other == null) return;
        if (other.Timestamp != 0L) Timestamp = other.Timestamp;
        if (other.InBytesPerSec != 0D) InBytesPerSec = other.InBytesPerSec;
        if (other.OutBytesPerSec != 0D) OutBytesPerSec = other.OutBytesPerSec;
        if (other.CpuPercent != 0D) CpuPercent = other.CpuPercent;
        if (other.MemoryPercent != 0D) MemoryPercent = other.MemoryPercent;
        if (other.GpuPercent != 0D) GpuPercent = other.GpuPercent;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8:
                    Timestamp = input.ReadInt64();
                    break;
                case 17:
                    InBytesPerSec = input.ReadDouble();
                    break;
                case 25:
                    OutBytesPerSec = input.ReadDouble();
                    break;
                case 33:
                    CpuPercent = input.ReadDouble();
                    break;
                case 41:
                    MemoryPercent = input.ReadDouble();
                    break;
                case 49:
                    GpuPercent = input.ReadDouble();
                    break;
            }
        }
    }
}
