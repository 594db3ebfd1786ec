using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace BrariRo.Grpc
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ProcessExitSummaryProto : IMessage<ProcessExitSummaryProto>, IMessage, IEquatable<ProcessExitSummaryProto>, IDeepCloneable<ProcessExitSummaryProto>, IBufferMessage
    {
        private static readonly MessageParser<ProcessExitSummaryProto> _parser = new MessageParser<ProcessExitSummaryProto>(() => new ProcessExitSummaryProto());
        private static readonly FieldCodec<string> _repeated_lastDestinations_codec = FieldCodec.ForString(74u);

        private UnknownFieldSet _unknownFields;

        public const int ExitTimestampUtcMsFieldNumber = 1;
        public const int ProcessIdFieldNumber = 2;
        public const int ProcessNameFieldNumber = 3;
        public const int BinaryPathFieldNumber = 4;
        public const int LifetimeMsFieldNumber = 5;
        public const int BytesInFieldNumber = 6;
        public const int BytesOutFieldNumber = 7;
        public const int PeakSocketCountFieldNumber = 8;
        public const int LastDestinationsFieldNumber = 9;
        public const int VerdictFieldNumber = 10;
        public const int SignerNameFieldNumber = 11;
        public const int IsSystem32MasqueradingFieldNumber = 12;
        public const int CommandLineFieldNumber = 13;
        public const int ExitCodeFieldNumber = 14;
        public const int StartTimeUtcMsFieldNumber = 15;

        private long exitTimestampUtcMs_;
        private int processId_;
        private string processName_ = "";
        private string binaryPath_ = "";
        private long lifetimeMs_;
        private ulong bytesIn_;
        private ulong bytesOut_;
        private int peakSocketCount_;
        private readonly RepeatedField<string> lastDestinations_ = new RepeatedField<string>();
        private string verdict_ = "";
        private string signerName_ = "";
        private bool isSystem32Masquerading_;
        private string commandLine_ = "";
        private int exitCode_;
        private long startTimeUtcMs_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ProcessExitSummaryProto> Parser => _parser;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[27];

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ProcessExitSummaryProto()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ProcessExitSummaryProto(ProcessExitSummaryProto other) : this()
        {
            exitTimestampUtcMs_ = other.exitTimestampUtcMs_;
            processId_ = other.processId_;
            processName_ = other.processName_;
            binaryPath_ = other.binaryPath_;
            lifetimeMs_ = other.lifetimeMs_;
            bytesIn_ = other.bytesIn_;
            bytesOut_ = other.bytesOut_;
            peakSocketCount_ = other.peakSocketCount_;
            lastDestinations_ = other.lastDestinations_.Clone();
            verdict_ = other.verdict_;
            signerName_ = other.signerName_;
            isSystem32Masquerading_ = other.isSystem32Masquerading_;
            commandLine_ = other.commandLine_;
            exitCode_ = other.exitCode_;
            startTimeUtcMs_ = other.startTimeUtcMs_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ProcessExitSummaryProto Clone()
        {
            return new ProcessExitSummaryProto(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long ExitTimestampUtcMs
        {
            get { return exitTimestampUtcMs_; }
            set { exitTimestampUtcMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int ProcessId
        {
            get { return processId_; }
            set { processId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string ProcessName
        {
            get { return processName_; }
            set { processName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string BinaryPath
        {
            get { return binaryPath_; }
            set { binaryPath_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long LifetimeMs
        {
            get { return lifetimeMs_; }
            set { lifetimeMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ulong BytesIn
        {
            get { return bytesIn_; }
            set { bytesIn_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ulong BytesOut
        {
            get { return bytesOut_; }
            set { bytesOut_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int PeakSocketCount
        {
            get { return peakSocketCount_; }
            set { peakSocketCount_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<string> LastDestinations
        {
            get { return lastDestinations_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Verdict
        {
            get { return verdict_; }
            set { verdict_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string SignerName
        {
            get { return signerName_; }
            set { signerName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool IsSystem32Masquerading
        {
            get { return isSystem32Masquerading_; }
            set { isSystem32Masquerading_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string CommandLine
        {
            get { return commandLine_; }
            set { commandLine_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int ExitCode
        {
            get { return exitCode_; }
            set { exitCode_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long StartTimeUtcMs
        {
            get { return startTimeUtcMs_; }
            set { startTimeUtcMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as ProcessExitSummaryProto);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ProcessExitSummaryProto other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (ExitTimestampUtcMs != other.ExitTimestampUtcMs) return false;
            if (ProcessId != other.ProcessId) return false;
            if (ProcessName != other.ProcessName) return false;
            if (BinaryPath != other.BinaryPath) return false;
            if (LifetimeMs != other.LifetimeMs) return false;
            if (BytesIn != other.BytesIn) return false;
            if (BytesOut != other.BytesOut) return false;
            if (PeakSocketCount != other.PeakSocketCount) return false;
            if (!lastDestinations_.Equals(other.lastDestinations_)) return false;
            if (Verdict != other.Verdict) return false;
            if (SignerName != other.SignerName) return false;
            if (IsSystem32Masquerading != other.IsSystem32Masquerading) return false;
            if (CommandLine != other.CommandLine) return false;
            if (ExitCode != other.ExitCode) return false;
            if (StartTimeUtcMs != other.StartTimeUtcMs) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ExitTimestampUtcMs != 0L) hash ^= ExitTimestampUtcMs.GetHashCode();
            if (ProcessId != 0) hash ^= ProcessId.GetHashCode();
            if (ProcessName.Length != 0) hash ^= ProcessName.GetHashCode();
            if (BinaryPath.Length != 0) hash ^= BinaryPath.GetHashCode();
            if (LifetimeMs != 0L) hash ^= LifetimeMs.GetHashCode();
            if (BytesIn != 0UL) hash ^= BytesIn.GetHashCode();
            if (BytesOut != 0UL) hash ^= BytesOut.GetHashCode();
            if (PeakSocketCount != 0) hash ^= PeakSocketCount.GetHashCode();
            hash ^= lastDestinations_.GetHashCode();
            if (Verdict.Length != 0) hash ^= Verdict.GetHashCode();
            if (SignerName.Length != 0) hash ^= SignerName.GetHashCode();
            if (IsSystem32Masquerading) hash ^= IsSystem32Masquerading.GetHashCode();
            if (CommandLine.Length != 0) hash ^= CommandLine.GetHashCode();
            if (ExitCode != 0) hash ^= ExitCode.GetHashCode();
            if (StartTimeUtcMs != 0L) hash ^= StartTimeUtcMs.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (ExitTimestampUtcMs != 0L)
            {
                output.WriteRawTag(8);
                output.WriteInt64(ExitTimestampUtcMs);
            }
            if (ProcessId != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(ProcessId);
            }
            if (ProcessName.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(ProcessName);
            }
            if (BinaryPath.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(BinaryPath);
            }
            if (LifetimeMs != 0L)
            {
                output.WriteRawTag(40);
                output.WriteInt64(LifetimeMs);
            }
            if (BytesIn != 0UL)
            {
                output.WriteRawTag(48);
                output.WriteUInt64(BytesIn);
            }
            if (BytesOut != 0UL)
            {
                output.WriteRawTag(56);
                output.WriteUInt64(BytesOut);
            }
            if (PeakSocketCount != 0)
            {
                output.WriteRawTag(64);
                output.WriteInt32(PeakSocketCount);
            }
            lastDestinations_.WriteTo(ref output, _repeated_lastDestinations_codec);
            if (Verdict.Length != 0)
            {
                output.WriteRawTag(82);
                output.WriteString(Verdict);
            }
            if (SignerName.Length != 0)
            {
                output.WriteRawTag(90);
                output.WriteString(SignerName);
            }
            if (IsSystem32Masquerading)
            {
                output.WriteRawTag(96);
                output.WriteBool(IsSystem32Masquerading);
            }
            if (CommandLine.Length != 0)
            {
                output.WriteRawTag(106);
                output.WriteString(CommandLine);
            }
            if (ExitCode != 0)
            {
                output.WriteRawTag(112);
                output.WriteInt32(ExitCode);
            }
            if (StartTimeUtcMs != 0L)
            {
                output.WriteRawTag(120);
                output.WriteInt64(StartTimeUtcMs);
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
            if (ExitTimestampUtcMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(ExitTimestampUtcMs);
            if (ProcessId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(ProcessId);
            if (ProcessName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ProcessName);
            if (BinaryPath.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(BinaryPath);
            if (LifetimeMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(LifetimeMs);
            if (BytesIn != 0UL) size += 1 + CodedOutputStream.ComputeUInt64Size(BytesIn);
            if (BytesOut != 0UL) size += 1 + CodedOutputStream.ComputeUInt64Size(BytesOut);
            if (PeakSocketCount != 0) size += 1 + CodedOutputStream.ComputeInt32Size(PeakSocketCount);
            size += lastDestinations_.CalculateSize(_repeated_lastDestinations_codec);
            if (Verdict.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Verdict);
            if (SignerName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SignerName);
            if (IsSystem32Masquerading) size += 1 + 1;
            if (CommandLine.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(CommandLine);
            if (ExitCode != 0) size += 1 + CodedOutputStream.ComputeInt32Size(ExitCode);
            if (StartTimeUtcMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(StartTimeUtcMs);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ProcessExitSummaryProto other)
        {
            if (other == null) return;
            if (other.ExitTimestampUtcMs != 0L) ExitTimestampUtcMs = other.ExitTimestampUtcMs;
            if (other.ProcessId != 0) ProcessId = other.ProcessId;
            if (other.ProcessName.Length != 0) ProcessName = other.ProcessName;
            if (other.BinaryPath.Length != 0) BinaryPath = other.BinaryPath;
            if (other.LifetimeMs != 0L) LifetimeMs = other.LifetimeMs;
            if (other.BytesIn != 0UL) BytesIn = other.BytesIn;
            if (other.BytesOut != 0UL) BytesOut = other.BytesOut;
            if (other.PeakSocketCount != 0) PeakSocketCount = other.PeakSocketCount;
            lastDestinations_.Add(other.lastDestinations_);
            if (other.Verdict.Length != 0) Verdict = other.Verdict;
            if (other.SignerName.Length != 0) SignerName = other.SignerName;
            if (other.IsSystem32Masquerading) IsSystem32Masquerading = other.IsSystem32Masquerading;
            if (other.CommandLine.Length != 0) CommandLine = other.CommandLine;
            if (other.ExitCode != 0) ExitCode = other.ExitCode;
            if (other.StartTimeUtcMs != 0L) StartTimeUtcMs = other.StartTimeUtcMs;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0u)
            {
                if ((tag & 7u) == 4u)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        ExitTimestampUtcMs = input.ReadInt64();
                        break;
                    case 16:
                        ProcessId = input.ReadInt32();
                        break;
                    case 26:
                        ProcessName = input.ReadString();
                        break;
                    case 34:
                        BinaryPath = input.ReadString();
                        break;
                    case 40:
                        LifetimeMs = input.ReadInt64();
                        break;
                    case 48:
                        BytesIn = input.ReadUInt64();
                        break;
                    case 56:
                        BytesOut = input.ReadUInt64();
                        break;
                    case 64:
                        PeakSocketCount = input.ReadInt32();
                        break;
                    case 74:
                        lastDestinations_.AddEntriesFrom(ref input, _repeated_lastDestinations_codec);
                        break;
                    case 82:
                        Verdict = input.ReadString();
                        break;
                    case 90:
                        SignerName = input.ReadString();
                        break;
                    case 96:
                        IsSystem32Masquerading = input.ReadBool();
                        break;
                    case 106:
                        CommandLine = input.ReadString();
                        break;
                    case 112:
                        ExitCode = input.ReadInt32();
                        break;
                    case 120:
                        StartTimeUtcMs = input.ReadInt64();
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class RecentExitsRequest : IMessage<RecentExitsRequest>, IMessage, IEquatable<RecentExitsRequest>, IDeepCloneable<RecentExitsRequest>, IBufferMessage
    {
        private static readonly MessageParser<RecentExitsRequest> _parser = new MessageParser<RecentExitsRequest>(() => new RecentExitsRequest());

        private UnknownFieldSet _unknownFields;

        public const int LimitFieldNumber = 1;
        public const int SinceUtcMsFieldNumber = 2;
        public const int FilterSearchFieldNumber = 3;

        private int limit_;
        private long sinceUtcMs_;
        private string filterSearch_ = "";

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<RecentExitsRequest> Parser => _parser;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[28];

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RecentExitsRequest()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RecentExitsRequest(RecentExitsRequest other) : this()
        {
            limit_ = other.limit_;
            sinceUtcMs_ = other.sinceUtcMs_;
            filterSearch_ = other.filterSearch_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RecentExitsRequest Clone()
        {
            return new RecentExitsRequest(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Limit
        {
            get { return limit_; }
            set { limit_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long SinceUtcMs
        {
            get { return sinceUtcMs_; }
            set { sinceUtcMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string FilterSearch
        {
            get { return filterSearch_; }
            set { filterSearch_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as RecentExitsRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(RecentExitsRequest other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Limit != other.Limit) return false;
            if (SinceUtcMs != other.SinceUtcMs) return false;
            if (FilterSearch != other.FilterSearch) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Limit != 0) hash ^= Limit.GetHashCode();
            if (SinceUtcMs != 0L) hash ^= SinceUtcMs.GetHashCode();
            if (FilterSearch.Length != 0) hash ^= FilterSearch.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Limit != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(Limit);
            }
            if (SinceUtcMs != 0L)
            {
                output.WriteRawTag(16);
                output.WriteInt64(SinceUtcMs);
            }
            if (FilterSearch.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(FilterSearch);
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
            if (Limit != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Limit);
            if (SinceUtcMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(SinceUtcMs);
            if (FilterSearch.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(FilterSearch);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(RecentExitsRequest other)
        {
            if (other == null) return;
            if (other.Limit != 0) Limit = other.Limit;
            if (other.SinceUtcMs != 0L) SinceUtcMs = other.SinceUtcMs;
            if (other.FilterSearch.Length != 0) FilterSearch = other.FilterSearch;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0u)
            {
                if ((tag & 7u) == 4u)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        Limit = input.ReadInt32();
                        break;
                    case 16:
                        SinceUtcMs = input.ReadInt64();
                        break;
                    case 26:
                        FilterSearch = input.ReadString();
                        break;
                }
            }
        }
    }
}
