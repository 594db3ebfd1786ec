/*
 * Defines three protobuf message types for travel profiles and moves them to and from the protobuf
 * wire format. TravelProfile holds an id, a display name, lists of byte-string app ids and string
 * paths, and two flags. TravelProfileList wraps an ordered list of TravelProfile, and
 * SetTravelProfileActiveRequest pairs a profile id with an active flag. Each type takes the same
 * path: WriteTo hands the message to the output stream, which calls back into InternalWriteTo, and
 * MergeFrom(CodedInputStream) does the same through InternalMergeFrom. CalculateSize must agree
 * byte for byte with what InternalWriteTo emits. Fields still at their default (empty string,
 * false, empty list) are left off the wire, and tags with no matching case are kept and written
 * back out.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace BrariRo.Grpc
{
    /// <summary>
    /// The debugger shows the JSON text from ToString instead of the type name.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class TravelProfile : pb::IMessage<TravelProfile>, pb::IBufferMessage
    {
        /// <summary>
        /// One parser shared by all callers; its factory supplies a fresh empty TravelProfile,
        /// which parsing then fills through the merge path below.
        /// </summary>
        private static readonly pb::MessageParser<TravelProfile> _parser = new pb::MessageParser<TravelProfile>(() => new TravelProfile());
        /// <summary>
        /// Holds fields read with tags this class has no case for. It stays null until one is seen,
        /// so each use either checks for null or passes it to an UnknownFieldSet helper that takes
        /// null.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<TravelProfile> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Index into the message list of the schema file's reflection descriptor; it must
            // follow the order of declaration there, or reflection will describe a different
            // message.
            get { return BrariroReflection.Descriptor.MessageTypes[34]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            // Lets code holding only an IMessage reach the same static descriptor.
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TravelProfile()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TravelProfile(TravelProfile other) : this()
        {
            // Strings are immutable, so sharing the reference is enough; the two lists below each
            // get their own RepeatedField, so adding to the copy's lists leaves this one's
            // unchanged.
            profileId_ = other.profileId_;
            displayName_ = other.displayName_;
            allowlistedAppIds_ = other.allowlistedAppIds_.Clone();
            allowlistedPaths_ = other.allowlistedPaths_.Clone();
            autoActivateOnMetered_ = other.autoActivateOnMetered_;
            isActive_ = other.isActive_;
            // Unknown fields are cloned too, so the copy serializes to the same bytes as the
            // source.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TravelProfile Clone()
        {
            return new TravelProfile(this);
        }

        public const int ProfileIdFieldNumber = 1;
        /// <summary>
        /// Starts as the empty string, which proto3 treats as unset. The setter rejects null, so
        /// the field is never null and the Length checks elsewhere need no null guard.
        /// </summary>
        private string profileId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ProfileId
        {
            get { return profileId_; }
            // CheckNotNull throws for null, so clearing the id means assigning an empty string.
            set { profileId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int DisplayNameFieldNumber = 2;
        private string displayName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DisplayName
        {
            get { return displayName_; }
            set { displayName_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int AllowlistedAppIdsFieldNumber = 3;
        /// <summary>
        /// Tag 26 is field 3 with wire type 2 (3 &lt;&lt; 3 | 2). Each byte string is written as
        /// its own length-delimited entry, one tag per element.
        /// </summary>
        private static readonly pb::FieldCodec<pb::ByteString> _repeated_allowlistedAppIds_codec = pb::FieldCodec.ForBytes(26);
        /// <summary>
        /// Readonly, with only a getter exposed: callers change the list in place but cannot
        /// replace it, so it is never null.
        /// </summary>
        private readonly pbc::RepeatedField<pb::ByteString> allowlistedAppIds_ = new pbc::RepeatedField<pb::ByteString>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<pb::ByteString> AllowlistedAppIds
        {
            get { return allowlistedAppIds_; }
        }

        public const int AllowlistedPathsFieldNumber = 4;
        /// <summary>
        /// Tag 34 is field 4 with wire type 2 (4 &lt;&lt; 3 | 2); every path becomes its own
        /// tagged, length-prefixed entry.
        /// </summary>
        private static readonly pb::FieldCodec<string> _repeated_allowlistedPaths_codec = pb::FieldCodec.ForString(34);
        private readonly pbc::RepeatedField<string> allowlistedPaths_ = new pbc::RepeatedField<string>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<string> AllowlistedPaths
        {
            get { return allowlistedPaths_; }
        }

        public const int AutoActivateOnMeteredFieldNumber = 5;
        /// <summary>
        /// Defaults to false, and false is never written, so a receiver cannot tell off from
        /// absent.
        /// </summary>
        private bool autoActivateOnMetered_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool AutoActivateOnMetered
        {
            get { return autoActivateOnMetered_; }
            set { autoActivateOnMetered_ = value; }
        }

        public const int IsActiveFieldNumber = 6;
        /// <summary>
        /// Field 6, so its wire tag is 48 (6 &lt;&lt; 3 | 0).
        /// </summary>
        private bool isActive_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool IsActive
        {
            get { return isActive_; }
            set { isActive_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // The as-cast yields null for any other type, and the typed overload turns that into
            // false.
            return Equals(other as TravelProfile);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(TravelProfile other)
        {
            // Null is never equal, and the same instance returns true before any field is
            // compared.
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (ProfileId != other.ProfileId) return false;
            if (DisplayName != other.DisplayName) return false;
            // RepeatedField equality compares elements in order, so the same app ids in a
            // different order make two profiles unequal.
            if (!allowlistedAppIds_.Equals(other.allowlistedAppIds_)) return false;
            if (!allowlistedPaths_.Equals(other.allowlistedPaths_)) return false;
            if (AutoActivateOnMetered != other.AutoActivateOnMetered) return false;
            if (IsActive != other.IsActive) return false;
            // Unknown fields count as well: profiles whose known fields match but which were
            // parsed from bytes with different extra fields are not equal. The static
            // object.Equals handles either side being null.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in each non-default field. Skipping empty strings and false
            // matches the way those values count as unset, and equal messages still hash alike
            // because Equals compares the same values.
            int hash = 1;
            if (ProfileId.Length != 0) hash ^= ProfileId.GetHashCode();
            if (DisplayName.Length != 0) hash ^= DisplayName.GetHashCode();
            // Lists are hashed even when empty; the list hash comes only from its elements, so
            // empty lists add the same value for every profile.
            hash ^= allowlistedAppIds_.GetHashCode();
            hash ^= allowlistedPaths_.GetHashCode();
            if (AutoActivateOnMetered) hash ^= AutoActivateOnMetered.GetHashCode();
            if (IsActive) hash ^= IsActive.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Renders the message as JSON text for logs and for the debugger display above.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            // Goes through the stream's buffer writer, which calls InternalWriteTo below; all the
            // encoding happens there.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // An empty id writes nothing. Otherwise tag 10 (field 1, wire type 2, 1 << 3 | 2) is
            // followed by the length-prefixed UTF-8 text.
            if (ProfileId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(ProfileId);
            }
            if (DisplayName.Length != 0)
            {
                // Tag 18 is 2 << 3 | 2.
                output.WriteRawTag(18);
                output.WriteString(DisplayName);
            }
            // Empty lists write nothing; otherwise each element is written with its own tag
            // through the codec, in list order.
            allowlistedAppIds_.WriteTo(ref output, _repeated_allowlistedAppIds_codec);
            allowlistedPaths_.WriteTo(ref output, _repeated_allowlistedPaths_codec);
            if (AutoActivateOnMetered)
            {
                // Tag 40 is field 5 with varint wire type 0 (5 << 3 | 0); true encodes as the
                // single byte 1.
                output.WriteRawTag(40);
                output.WriteBool(AutoActivateOnMetered);
            }
            if (IsActive)
            {
                output.WriteRawTag(48);
                output.WriteBool(IsActive);
            }
            // Unknown fields go last, after the known fields in field-number order, so data this
            // class does not model survives a read and write round trip.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Must match InternalWriteTo exactly because it is used to size output; each condition
            // here mirrors one there.
            int size = 0;
            // One byte for tag 10, then ComputeStringSize adds the varint length prefix and the
            // UTF-8 bytes: for "abc" that is 1 + (1 + 3) = 5 bytes.
            if (ProfileId.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(ProfileId);
            if (DisplayName.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(DisplayName);
            // The codec counts a tag for every element; for example, two 4-byte app ids cost 2 ×
            // (1 tag + 1 length + 4) = 12 bytes.
            size += allowlistedAppIds_.CalculateSize(_repeated_allowlistedAppIds_codec);
            size += allowlistedPaths_.CalculateSize(_repeated_allowlistedPaths_codec);
            // One byte for tag 40 and one for the bool varint.
            if (AutoActivateOnMetered) size += 1 + 1;
            if (IsActive) size += 1 + 1;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(TravelProfile other)
        {
            // A null source merges nothing.
            if (other == null) return;
            // Only non-default values overwrite, so a merge cannot reset a field to empty or
            // false; to clear a field, set it directly.
            if (other.ProfileId.Length != 0) ProfileId = other.ProfileId;
            if (other.DisplayName.Length != 0) DisplayName = other.DisplayName;
            // Lists are appended, not replaced, and duplicates are kept: merging a clone of a
            // profile into it doubles every entry.
            allowlistedAppIds_.Add(other.allowlistedAppIds_);
            allowlistedPaths_.Add(other.allowlistedPaths_);
            if (other.AutoActivateOnMetered) AutoActivateOnMetered = other.AutoActivateOnMetered;
            if (other.IsActive) IsActive = other.IsActive;
            // The result is stored back because this side's set may start out null.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            // ReadRawMessage drives InternalMergeFrom, and existing values stay unless the input
            // supplies new ones.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 marks the end of a group, so returning here gives control back to
                // the enclosing reader when this message was embedded as a group.
                if ((tag & 7) == 4) return;
                // Tags combine field number and wire type, so a known field number arriving with a
                // different wire type falls to default and is kept as unknown instead of being
                // misread.
                switch (tag)
                {
                    default:
                        // Unmatched tags are read and stored rather than dropped, so
                        // InternalWriteTo writes them out again.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        // If a scalar field appears more than once in the input, the last value
                        // wins.
                        ProfileId = input.ReadString();
                        break;
                    case 18:
                        DisplayName = input.ReadString();
                        break;
                    case 26:
                        // AddEntriesFrom appends to the current list, so parsing into a profile
                        // that already has app ids adds to them rather than replacing them.
                        allowlistedAppIds_.AddEntriesFrom(ref input, _repeated_allowlistedAppIds_codec);
                        break;
                    case 34:
                        // Same append rule for paths.
                        allowlistedPaths_.AddEntriesFrom(ref input, _repeated_allowlistedPaths_codec);
                        break;
                    case 40:
                        AutoActivateOnMetered = input.ReadBool();
                        break;
                    case 48:
                        IsActive = input.ReadBool();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Wraps an ordered list of TravelProfile messages as field 1.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class TravelProfileList : pb::IMessage<TravelProfileList>, pb::IBufferMessage
    {
        private static readonly pb::MessageParser<TravelProfileList> _parser = new pb::MessageParser<TravelProfileList>(() => new TravelProfileList());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<TravelProfileList> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Index 35 in the same descriptor list, right after TravelProfile at 34.
            get { return BrariroReflection.Descriptor.MessageTypes[35]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TravelProfileList()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TravelProfileList(TravelProfileList other) : this()
        {
            // The copy gets its own RepeatedField, so adding or removing profiles in it leaves
            // this list unchanged.
            profiles_ = other.profiles_.Clone();
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TravelProfileList Clone()
        {
            return new TravelProfileList(this);
        }

        public const int ProfilesFieldNumber = 1;
        /// <summary>
        /// Tag 10 is field 1 with wire type 2: each profile is written as a length-prefixed nested
        /// message and read back with TravelProfile.Parser.
        /// </summary>
        private static readonly pb::FieldCodec<TravelProfile> _repeated_profiles_codec = pb::FieldCodec.ForMessage(10, TravelProfile.Parser);
        private readonly pbc::RepeatedField<TravelProfile> profiles_ = new pbc::RepeatedField<TravelProfile>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<TravelProfile> Profiles
        {
            get { return profiles_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as TravelProfileList);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(TravelProfileList other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // Profiles are compared in order using TravelProfile.Equals, so each nested profile's
            // unknown fields count too.
            if (!profiles_.Equals(other.profiles_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // The list hash is included even when the list is empty.
            hash ^= profiles_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // An empty list writes no bytes, so an empty TravelProfileList with no unknown fields
            // serializes to zero bytes.
            profiles_.WriteTo(ref output, _repeated_profiles_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            // For each profile: 1 tag byte, a varint length, then the profile's own size; a 5-byte
            // profile costs 1 + 1 + 5 = 7.
            size += profiles_.CalculateSize(_repeated_profiles_codec);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(TravelProfileList other)
        {
            if (other == null) return;
            // Appends the other list's profiles without matching them by ProfileId, so merging two
            // lists that share ids keeps both entries.
            profiles_.Add(other.profiles_);
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // End-of-group marker, handled as in TravelProfile.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        // Each tag-10 entry is parsed into a new TravelProfile and appended, so
                        // parsing into a non-empty list adds to it.
                        profiles_.AddEntriesFrom(ref input, _repeated_profiles_codec);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Request that pairs a profile id with the wanted active flag; IsActive is field 2 here, not
    /// field 6 as in TravelProfile.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class SetTravelProfileActiveRequest : pb::IMessage<SetTravelProfileActiveRequest>, pb::IBufferMessage
    {
        private static readonly pb::MessageParser<SetTravelProfileActiveRequest> _parser = new pb::MessageParser<SetTravelProfileActiveRequest>(() => new SetTravelProfileActiveRequest());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<SetTravelProfileActiveRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Index 36 in the same descriptor list.
            get { return BrariroReflection.Descriptor.MessageTypes[36]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SetTravelProfileActiveRequest()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SetTravelProfileActiveRequest(SetTravelProfileActiveRequest other) : this()
        {
            // Both fields are immutable values, so copying the references is enough; unknown
            // fields are cloned separately.
            profileId_ = other.profileId_;
            isActive_ = other.isActive_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SetTravelProfileActiveRequest Clone()
        {
            return new SetTravelProfileActiveRequest(this);
        }

        public const int ProfileIdFieldNumber = 1;
        private string profileId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ProfileId
        {
            get { return profileId_; }
            // Throws for null, as in TravelProfile; an empty string is the unset value.
            set { profileId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int IsActiveFieldNumber = 2;
        /// <summary>
        /// False is the default and is not sent, so a request to deactivate carries only the id on
        /// the wire.
        /// </summary>
        private bool isActive_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool IsActive
        {
            get { return isActive_; }
            set { isActive_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as SetTravelProfileActiveRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(SetTravelProfileActiveRequest other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // Ids are compared as strings with ordinal equality.
            if (ProfileId != other.ProfileId) return false;
            if (IsActive != other.IsActive) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ProfileId.Length != 0) hash ^= ProfileId.GetHashCode();
            if (IsActive) hash ^= IsActive.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // Tag 10 is 1 << 3 | 2, the same as TravelProfile's id.
            if (ProfileId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(ProfileId);
            }
            if (IsActive)
            {
                // Tag 16 is field 2 with wire type 0 (2 << 3 | 0); TravelProfile writes its
                // IsActive with 48 because there it is field 6, so the tags differ between the two
                // messages.
                output.WriteRawTag(16);
                output.WriteBool(IsActive);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            // Id "p1" with IsActive true gives 1 + (1 + 2) + 1 + 1 = 6 bytes.
            if (ProfileId.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(ProfileId);
            if (IsActive) size += 1 + 1;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(SetTravelProfileActiveRequest other)
        {
            if (other == null) return;
            if (other.ProfileId.Length != 0) ProfileId = other.ProfileId;
            // A merge can switch the flag on but never off, because false counts as unset.
            if (other.IsActive) IsActive = other.IsActive;
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // End-of-group marker; returns to the enclosing reader.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        ProfileId = input.ReadString();
                        break;
                    // Tag 16 is the only tag read for IsActive; a 48 arriving here is kept as an
                    // unknown field.
                    case 16:
                        IsActive = input.ReadBool();
                        break;
                }
            }
        }
    }
}
