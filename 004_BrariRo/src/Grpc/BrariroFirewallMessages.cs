/*
 * Defines four protobuf message types for the gRPC layer: a request and a response for setting a
 * firewall quick mode, a response that carries the current quick mode, and a request for
 * historical telemetry with a time window and two inclusion flags. Every type follows one pattern.
 * A static parser creates empty instances, InternalMergeFrom fills them from wire tags,
 * InternalWriteTo emits only non-default fields, and CalculateSize must count exactly the bytes
 * InternalWriteTo writes. Fields left at their default (0, false or the empty string) are never
 * written, so a reader cannot tell an unset field from one set to its default. Tags a type does
 * not recognise are kept in an UnknownFieldSet and written back out, so such fields survive a
 * read-then-write round trip.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace BrariRo.Grpc
{
    /// <summary>
    /// Carries a single enum, Mode, as field 1. The DebuggerDisplay attribute makes the debugger
    /// show the JSON text from ToString.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class SetFirewallQuickModeRequest : IMessage<SetFirewallQuickModeRequest>, IMessage, IEquatable<SetFirewallQuickModeRequest>, IDeepCloneable<SetFirewallQuickModeRequest>, IBufferMessage
    {
        /// <summary>
        /// One parser is shared by all callers, and its factory gives each parse a fresh empty
        /// message, so parsing never alters an instance returned earlier.
        /// </summary>
        private static readonly MessageParser<SetFirewallQuickModeRequest> _parser = new(() => new SetFirewallQuickModeRequest());
        /// <summary>
        /// Holds fields read from the wire whose tag this class does not handle. It stays null
        /// until the first such field arrives, which is why every use below checks for null first.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        /// <summary>
        /// Matches wire tag 8 used below, since a tag is field number &lt;&lt; 3 | wire type, and 1
        /// &lt;&lt; 3 | 0 (varint) = 8.
        /// </summary>
        public const int ModeFieldNumber = 1;
        private FirewallQuickModeProto mode_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageParser<SetFirewallQuickModeRequest> Parser => _parser;

        /// <summary>
        /// Finds this message by its position, 19, in the reflection descriptor's message list. The
        /// index must match the order of messages in that descriptor, or reflection and JSON
        /// formatting would describe the wrong type.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[19];

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public SetFirewallQuickModeRequest()
        {
        }

        /// <summary>
        /// Backs Clone. The enum is copied by value and the unknown fields are cloned, so changes
        /// to the copy do not reach the original.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public SetFirewallQuickModeRequest(SetFirewallQuickModeRequest other) : this()
        {
            mode_ = other.mode_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public SetFirewallQuickModeRequest Clone() => new SetFirewallQuickModeRequest(this);

        /// <summary>
        /// The setter stores any enum value without a check, including numbers outside the defined
        /// members, and these are serialised as-is.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public FirewallQuickModeProto Mode
        {
            get => mode_;
            set => mode_ = value;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as SetFirewallQuickModeRequest);

        /// <summary>
        /// Two messages are equal only when Mode and the preserved unknown fields both match, so a
        /// message that kept an unrecognised field is not equal to one that did not.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Equals(SetFirewallQuickModeRequest other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Mode != other.Mode)
            {
                return false;
            }
            return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts from 1 and XORs in only non-default fields, so a message with Mode 0 and no
        /// unknown fields hashes to 1, and equal messages hash alike.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Mode != 0)
            {
                hash ^= Mode.GetHashCode();
            }
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        /// <summary>
        /// Passes the work to the buffer-based writer, so the bytes come from InternalWriteTo
        /// below.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        /// <summary>
        /// Writes field 1 only when Mode is non-zero, as tag byte 8 followed by the enum as a
        /// varint. Preserved unknown fields are appended after the known field.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Mode != 0)
            {
                output.WriteRawTag(8);
                output.WriteEnum((int)Mode);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// Must agree byte for byte with InternalWriteTo. It counts one byte for tag 8 plus the
        /// varint length of the enum. For example, Mode = 2 gives 1 + 1 = 2 bytes, a value of 128
        /// or more takes two varint bytes, and a negative value is sign-extended to ten.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Mode != 0)
            {
                size += 1 + CodedOutputStream.ComputeEnumSize((int)Mode);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// Overlays other onto this message. Mode is copied only when non-zero, so a merge can
        /// never reset Mode back to 0, and the unknown fields from both sides are combined. A null
        /// other changes nothing.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(SetFirewallQuickModeRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Mode != 0)
            {
                Mode = other.Mode;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // Reads tags until ReadTag returns 0, which marks the end of the input.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 is an end-group marker, so the loop stops there instead of treating
                // it as a field.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    // Tag 8 is field 1 as a varint. A later occurrence overwrites an earlier one,
                    // so the last value on the wire wins.
                    case 8:
                        Mode = (FirewallQuickModeProto)input.ReadEnum();
                        break;
                    // Any other tag, including field 1 sent with a different wire type, is stored
                    // whole in the unknown fields rather than rejected.
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reports the outcome of a quick-mode change as a success flag (field 1) and an error string
    /// (field 2).
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class SetFirewallQuickModeResponse : IMessage<SetFirewallQuickModeResponse>, IMessage, IEquatable<SetFirewallQuickModeResponse>, IDeepCloneable<SetFirewallQuickModeResponse>, IBufferMessage
    {
        private static readonly MessageParser<SetFirewallQuickModeResponse> _parser = new(() => new SetFirewallQuickModeResponse());
        private UnknownFieldSet _unknownFields;

        public const int SuccessFieldNumber = 1;
        private bool success_;

        /// <summary>
        /// Field 2 is length-delimited, so its wire tag is 2 &lt;&lt; 3 | 2 = 18.
        /// </summary>
        public const int ErrorFieldNumber = 2;
        /// <summary>
        /// Starts as the empty string, not null. Together with the null check in the setter, this
        /// keeps Error.Length safe to read everywhere below.
        /// </summary>
        private string error_ = "";

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageParser<SetFirewallQuickModeResponse> Parser => _parser;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[20];

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public SetFirewallQuickModeResponse()
        {
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public SetFirewallQuickModeResponse(SetFirewallQuickModeResponse other) : this()
        {
            // Strings are immutable, so sharing error_ with the source is enough; only the unknown
            // fields need a real clone.
            success_ = other.success_;
            error_ = other.error_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public SetFirewallQuickModeResponse Clone() => new SetFirewallQuickModeResponse(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Success
        {
            get => success_;
            set => success_ = value;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public string Error
        {
            get => error_;
            // ProtoPreconditions.CheckNotNull throws ArgumentNullException for null, so an error
            // is cleared by assigning an empty string instead.
            set => error_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as SetFirewallQuickModeResponse);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Equals(SetFirewallQuickModeResponse other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Success != other.Success)
            {
                return false;
            }
            // The string == operator compares ordinally, with case and culture ignored.
            if (Error != other.Error)
            {
                return false;
            }
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Success)
            {
                hash ^= Success.GetHashCode();
            }
            // An empty Error adds nothing to the hash, just as it is skipped on the wire.
            if (Error.Length != 0)
            {
                hash ^= Error.GetHashCode();
            }
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        /// <summary>
        /// Writes up to two fields. Tag 8 and a one-byte bool are written when Success is true,
        /// then tag 18, the UTF-8 byte length and the bytes of Error when Error is non-empty. A
        /// response with Success false and no error serialises to zero bytes.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Success)
            {
                output.WriteRawTag(8);
                output.WriteBool(Success);
            }
            if (Error.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(Error);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// A true bool always costs two bytes, one for the tag and one for the value. For the
        /// string, ComputeStringSize counts the length prefix plus the UTF-8 bytes, so Error =
        /// "timeout" gives 1 + (1 + 7) = 9.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Success)
            {
                size += 1 + 1;
            }
            if (Error.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(Error);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// Copies only a true Success and a non-empty Error, so a merge cannot turn Success back to
        /// false or erase an existing Error.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(SetFirewallQuickModeResponse other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Success)
            {
                Success = other.Success;
            }
            if (other.Error.Length != 0)
            {
                Error = other.Error;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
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
                    case 8:
                        Success = input.ReadBool();
                        break;
                    // Tag 18 reads a length-prefixed UTF-8 string for field 2. Any other tag,
                    // including field 2 sent as a varint, goes to the unknown fields.
                    case 18:
                        Error = input.ReadString();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Has the same wire layout as SetFirewallQuickModeRequest, a single enum Mode in field 1, but
    /// is registered as a separate message at descriptor index 21. The two carry identical bytes
    /// yet are distinct types to reflection.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class GetFirewallQuickModeResponse : IMessage<GetFirewallQuickModeResponse>, IMessage, IEquatable<GetFirewallQuickModeResponse>, IDeepCloneable<GetFirewallQuickModeResponse>, IBufferMessage
    {
        private static readonly MessageParser<GetFirewallQuickModeResponse> _parser = new(() => new GetFirewallQuickModeResponse());
        private UnknownFieldSet _unknownFields;

        public const int ModeFieldNumber = 1;
        private FirewallQuickModeProto mode_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageParser<GetFirewallQuickModeResponse> Parser => _parser;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[21];

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public GetFirewallQuickModeResponse()
        {
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public GetFirewallQuickModeResponse(GetFirewallQuickModeResponse other) : this()
        {
            // The enum is copied by value and the unknown fields are cloned, so the copy is
            // independent of the source.
            mode_ = other.mode_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public GetFirewallQuickModeResponse Clone() => new GetFirewallQuickModeResponse(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public FirewallQuickModeProto Mode
        {
            get => mode_;
            set => mode_ = value;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as GetFirewallQuickModeResponse);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Equals(GetFirewallQuickModeResponse other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Mode != other.Mode)
            {
                return false;
            }
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // As in the request type, the hash leaves out a zero Mode so that it stays consistent
            // with Equals and with the empty wire form.
            if (Mode != 0)
            {
                hash ^= Mode.GetHashCode();
            }
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Mode != 0)
            {
                output.WriteRawTag(8);
                output.WriteEnum((int)Mode);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Mode != 0)
            {
                size += 1 + CodedOutputStream.ComputeEnumSize((int)Mode);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// As in the request type, a zero Mode in other leaves the current value unchanged.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(GetFirewallQuickModeResponse other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Mode != 0)
            {
                Mode = other.Mode;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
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
                    // Holds whatever integer arrives, cast to the enum type even when it names no
                    // defined member.
                    case 8:
                        Mode = (FirewallQuickModeProto)input.ReadEnum();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Asks for telemetry over a window given in minutes (field 1), with one flag for processes
    /// (field 2) and one for connections (field 3).
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class HistoricalTelemetryRequest : IMessage<HistoricalTelemetryRequest>, IMessage, IEquatable<HistoricalTelemetryRequest>, IDeepCloneable<HistoricalTelemetryRequest>, IBufferMessage
    {
        private static readonly MessageParser<HistoricalTelemetryRequest> _parser = new(() => new HistoricalTelemetryRequest());
        private UnknownFieldSet _unknownFields;

        public const int TimeframeMinutesFieldNumber = 1;
        /// <summary>
        /// No range check is made here. Zero, the default, cannot be told apart from an unset
        /// window once the message is serialised.
        /// </summary>
        private int timeframeMinutes_;

        /// <summary>
        /// Field 2 as a varint gives tag 2 &lt;&lt; 3 = 16, and field 3 below gives 24.
        /// </summary>
        public const int IncludeProcessesFieldNumber = 2;
        private bool includeProcesses_;

        public const int IncludeConnectionsFieldNumber = 3;
        private bool includeConnections_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageParser<HistoricalTelemetryRequest> Parser => _parser;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => BrariroReflection.Descriptor.MessageTypes[22];

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public HistoricalTelemetryRequest()
        {
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public HistoricalTelemetryRequest(HistoricalTelemetryRequest other) : this()
        {
            // All three fields are value types, so the copy shares nothing with the source except
            // through the cloned unknown fields.
            timeframeMinutes_ = other.timeframeMinutes_;
            includeProcesses_ = other.includeProcesses_;
            includeConnections_ = other.includeConnections_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public HistoricalTelemetryRequest Clone() => new HistoricalTelemetryRequest(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int TimeframeMinutes
        {
            get => timeframeMinutes_;
            set => timeframeMinutes_ = value;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool IncludeProcesses
        {
            get => includeProcesses_;
            set => includeProcesses_ = value;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool IncludeConnections
        {
            get => includeConnections_;
            set => includeConnections_ = value;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as HistoricalTelemetryRequest);

        /// <summary>
        /// Compares the three fields and then the unknown fields, returning false at the first
        /// mismatch.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Equals(HistoricalTelemetryRequest other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (TimeframeMinutes != other.TimeframeMinutes)
            {
                return false;
            }
            if (IncludeProcesses != other.IncludeProcesses)
            {
                return false;
            }
            if (IncludeConnections != other.IncludeConnections)
            {
                return false;
            }
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // XORing in two bools that are both true cancels their contributions, so hashes may
            // collide; equality is still settled by Equals.
            int hash = 1;
            if (TimeframeMinutes != 0)
            {
                hash ^= TimeframeMinutes.GetHashCode();
            }
            if (IncludeProcesses)
            {
                hash ^= IncludeProcesses.GetHashCode();
            }
            if (IncludeConnections)
            {
                hash ^= IncludeConnections.GetHashCode();
            }
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        /// <summary>
        /// Writes each field only when non-default, in field-number order: tag 8 with the int32,
        /// tag 16 with the first flag and tag 24 with the second. For example, TimeframeMinutes =
        /// 60 with only IncludeConnections set writes the bytes 08 3C 18 01.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (TimeframeMinutes != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(TimeframeMinutes);
            }
            if (IncludeProcesses)
            {
                output.WriteRawTag(16);
                output.WriteBool(IncludeProcesses);
            }
            if (IncludeConnections)
            {
                output.WriteRawTag(24);
                output.WriteBool(IncludeConnections);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// With the example above, the int32 60 costs 1 + 1 and the flag 1 + 1, giving 4. A window
        /// of 1440 needs a two-byte varint (1 + 2), and a negative window is encoded as ten varint
        /// bytes.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (TimeframeMinutes != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(TimeframeMinutes);
            }
            if (IncludeProcesses)
            {
                size += 1 + 1;
            }
            if (IncludeConnections)
            {
                size += 1 + 1;
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// Takes each field from other only when it is non-default, so a merge cannot clear a flag
        /// already set on this message or reset the window to zero.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(HistoricalTelemetryRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.TimeframeMinutes != 0)
            {
                TimeframeMinutes = other.TimeframeMinutes;
            }
            if (other.IncludeProcesses)
            {
                IncludeProcesses = other.IncludeProcesses;
            }
            if (other.IncludeConnections)
            {
                IncludeConnections = other.IncludeConnections;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                // Tags 8, 16 and 24 map to fields 1 to 3 as varints, and every other tag is kept
                // as an unknown field.
                switch (tag)
                {
                    case 8:
                        TimeframeMinutes = input.ReadInt32();
                        break;
                    case 16:
                        IncludeProcesses = input.ReadBool();
                        break;
                    case 24:
                        IncludeConnections = input.ReadBool();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
