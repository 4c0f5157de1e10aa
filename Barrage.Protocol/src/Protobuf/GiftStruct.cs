/*
 * Holds one protocol buffer message made of three nested Image messages, four strings, three
 * 64-bit and three 32-bit unsigned numbers, and seven boolean flags, each under a fixed field
 * number. Parsing goes through Parser or MergeFrom(CodedInputStream), which reach
 * InternalMergeFrom to read tags one at a time into the private backing fields. Writing goes
 * through WriteTo, which reaches InternalWriteTo, and CalculateSize must predict exactly the bytes
 * that method emits. A field still at its default (zero, false, empty string or null sub-message)
 * is skipped by writing, sizing, hashing and merging alike, so a default value and an absent field
 * cannot be told apart. Tags the switch does not know are kept in _unknownFields and written back
 * out, so they survive a read and write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Barrage.Protocol.Protobuf {

  #region Messages

  /// <summary>
  /// The debugger display calls ToString, so inspecting an instance shows its JSON diagnostic form
  /// rather than the type name.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class GiftStruct : pb::IMessage<GiftStruct>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser serves all callers; its factory makes a fresh empty instance for every
    /// parse, so parsed results never share state.
    /// </summary>
    private static readonly pb::MessageParser<GiftStruct> _parser = new pb::MessageParser<GiftStruct>(() => new GiftStruct());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in; a null set adds nothing to
    /// equality, hash, size or output.
    /// </summary>
    private global::Google.Protobuf.UnknownFieldSet? _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GiftStruct> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Picks the first message type declared in the reflection descriptor, so this depends on the
      // message order in that descriptor.
      get { return global::Barrage.Protocol.Protobuf.Tiktok2Reflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public GiftStruct() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public GiftStruct(GiftStruct other) : this() {
      // Nested messages are cloned so the copy and the source can be changed independently; a null
      // sub-message stays null.
      image_ = other.image_ != null ? other.image_.Clone() : null;
      // Strings are immutable, so sharing the reference gives the copy its own value.
      describe_ = other.describe_;
      notify_ = other.notify_;
      duration_ = other.duration_;
      id_ = other.id_;
      forLinkmic_ = other.forLinkmic_;
      doodle_ = other.doodle_;
      forFansclub_ = other.forFansclub_;
      combo_ = other.combo_;
      type_ = other.type_;
      diamondCount_ = other.diamondCount_;
      isDisplayedOnPanel_ = other.isDisplayedOnPanel_;
      primaryEffectId_ = other.primaryEffectId_;
      giftLabelIcon_ = other.giftLabelIcon_ != null ? other.giftLabelIcon_.Clone() : null;
      name_ = other.name_;
      region_ = other.region_;
      manual_ = other.manual_;
      forCustom_ = other.forCustom_;
      icon_ = other.icon_ != null ? other.icon_.Clone() : null;
      actionType_ = other.actionType_;
      // The unknown field set is cloned too, keeping the copy's unknown data independent of the
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public GiftStruct Clone() {
      // A deep copy built by the copy constructor, so nested Image messages are not shared with
      // the original.
      return new GiftStruct(this);
    }

    /// <summary>Field number for the "image" field.</summary>
    public const int ImageFieldNumber = 1;
    /// <summary>
    /// Null means the field is absent; it is then skipped on write and created on demand when
    /// parsing or merging.
    /// </summary>
    private global::Barrage.Protocol.Protobuf.Image? image_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Barrage.Protocol.Protobuf.Image Image {
      get { return image_; }
      set {
        image_ = value;
      }
    }

    /// <summary>Field number for the "describe" field.</summary>
    public const int DescribeFieldNumber = 2;
    private string describe_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Describe {
      get { return describe_; }
      set {
        // Rejects null with ArgumentNullException, so the field always holds a string and the
        // Length checks elsewhere never meet null; use an empty string to clear it.
        describe_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "notify" field.</summary>
    public const int NotifyFieldNumber = 3;
    private bool notify_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Notify {
      get { return notify_; }
      set {
        notify_ = value;
      }
    }

    /// <summary>Field number for the "duration" field.</summary>
    public const int DurationFieldNumber = 4;
    private ulong duration_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong Duration {
      get { return duration_; }
      set {
        duration_ = value;
      }
    }

    /// <summary>Field number for the "id" field.</summary>
    public const int IdFieldNumber = 5;
    private ulong id_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong Id {
      get { return id_; }
      set {
        id_ = value;
      }
    }

    /// <summary>Field number for the "for_linkmic" field.</summary>
    public const int ForLinkmicFieldNumber = 7;
    private bool forLinkmic_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool ForLinkmic {
      get { return forLinkmic_; }
      set {
        forLinkmic_ = value;
      }
    }

    /// <summary>Field number for the "doodle" field.</summary>
    public const int DoodleFieldNumber = 8;
    private bool doodle_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Doodle {
      get { return doodle_; }
      set {
        doodle_ = value;
      }
    }

    /// <summary>Field number for the "for_fansclub" field.</summary>
    public const int ForFansclubFieldNumber = 9;
    private bool forFansclub_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool ForFansclub {
      get { return forFansclub_; }
      set {
        forFansclub_ = value;
      }
    }

    /// <summary>Field number for the "combo" field.</summary>
    public const int ComboFieldNumber = 10;
    private bool combo_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Combo {
      get { return combo_; }
      set {
        combo_ = value;
      }
    }

    /// <summary>Field number for the "type" field.</summary>
    public const int TypeFieldNumber = 11;
    private uint type_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint Type {
      get { return type_; }
      set {
        type_ = value;
      }
    }

    /// <summary>Field number for the "diamond_count" field.</summary>
    public const int DiamondCountFieldNumber = 12;
    private uint diamondCount_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint DiamondCount {
      get { return diamondCount_; }
      set {
        diamondCount_ = value;
      }
    }

    /// <summary>Field number for the "is_displayed_on_panel" field.</summary>
    public const int IsDisplayedOnPanelFieldNumber = 13;
    private bool isDisplayedOnPanel_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool IsDisplayedOnPanel {
      get { return isDisplayedOnPanel_; }
      set {
        isDisplayedOnPanel_ = value;
      }
    }

    /// <summary>Field number for the "primary_effect_id" field.</summary>
    public const int PrimaryEffectIdFieldNumber = 14;
    private ulong primaryEffectId_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong PrimaryEffectId {
      get { return primaryEffectId_; }
      set {
        primaryEffectId_ = value;
      }
    }

    /// <summary>Field number for the "gift_label_icon" field.</summary>
    public const int GiftLabelIconFieldNumber = 15;
    /// <summary>
    /// Same null-means-absent rule as image_, under field number 15.
    /// </summary>
    private global::Barrage.Protocol.Protobuf.Image? giftLabelIcon_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Barrage.Protocol.Protobuf.Image GiftLabelIcon {
      get { return giftLabelIcon_; }
      set {
        giftLabelIcon_ = value;
      }
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 16;
    private string name_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "region" field.</summary>
    public const int RegionFieldNumber = 17;
    private string region_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Region {
      get { return region_; }
      set {
        region_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "manual" field.</summary>
    public const int ManualFieldNumber = 18;
    private string manual_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Manual {
      get { return manual_; }
      set {
        manual_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "for_custom" field.</summary>
    public const int ForCustomFieldNumber = 19;
    private bool forCustom_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool ForCustom {
      get { return forCustom_; }
      set {
        forCustom_ = value;
      }
    }

    /// <summary>Field number for the "icon" field.</summary>
    public const int IconFieldNumber = 21;
    /// <summary>
    /// Field number 21 needs a two-byte tag on the wire, unlike the nested messages at 1 and 15.
    /// </summary>
    private global::Barrage.Protocol.Protobuf.Image? icon_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Barrage.Protocol.Protobuf.Image Icon {
      get { return icon_; }
      set {
        icon_ = value;
      }
    }

    /// <summary>Field number for the "action_type" field.</summary>
    public const int ActionTypeFieldNumber = 22;
    /// <summary>
    /// Field numbers 6 and 20 are not declared here, so incoming data under those numbers ends up
    /// in _unknownFields.
    /// </summary>
    private uint actionType_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint ActionType {
      get { return actionType_; }
      set {
        actionType_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object? other) {
      // The as cast yields null for any other type, which the typed overload then reports as not
      // equal.
      return Equals(other as GiftStruct);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(GiftStruct? other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Nested messages are compared by value through their own Equals; object.Equals also treats
      // two nulls as equal and one null as unequal.
      if (!object.Equals(Image, other.Image)) return false;
      if (Describe != other.Describe) return false;
      if (Notify != other.Notify) return false;
      if (Duration != other.Duration) return false;
      if (Id != other.Id) return false;
      if (ForLinkmic != other.ForLinkmic) return false;
      if (Doodle != other.Doodle) return false;
      if (ForFansclub != other.ForFansclub) return false;
      if (Combo != other.Combo) return false;
      if (Type != other.Type) return false;
      if (DiamondCount != other.DiamondCount) return false;
      if (IsDisplayedOnPanel != other.IsDisplayedOnPanel) return false;
      if (PrimaryEffectId != other.PrimaryEffectId) return false;
      if (!object.Equals(GiftLabelIcon, other.GiftLabelIcon)) return false;
      if (Name != other.Name) return false;
      if (Region != other.Region) return false;
      if (Manual != other.Manual) return false;
      if (ForCustom != other.ForCustom) return false;
      if (!object.Equals(Icon, other.Icon)) return false;
      if (ActionType != other.ActionType) return false;
      // Unknown fields take part in equality, so two messages whose known fields match can still
      // differ here.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Each non-default field's hash is XORed into a seed of 1; defaults are skipped, matching
      // the way Equals sees an empty string and a missing one the same way only when both are
      // empty.
      int hash = 1;
      if (image_ != null) hash ^= Image.GetHashCode();
      // Skipping empty strings keeps the hash consistent with the default-skipping rule used on
      // the wire.
      if (Describe.Length != 0) hash ^= Describe.GetHashCode();
      if (Notify != false) hash ^= Notify.GetHashCode();
      if (Duration != 0UL) hash ^= Duration.GetHashCode();
      if (Id != 0UL) hash ^= Id.GetHashCode();
      if (ForLinkmic != false) hash ^= ForLinkmic.GetHashCode();
      if (Doodle != false) hash ^= Doodle.GetHashCode();
      if (ForFansclub != false) hash ^= ForFansclub.GetHashCode();
      if (Combo != false) hash ^= Combo.GetHashCode();
      if (Type != 0) hash ^= Type.GetHashCode();
      if (DiamondCount != 0) hash ^= DiamondCount.GetHashCode();
      if (IsDisplayedOnPanel != false) hash ^= IsDisplayedOnPanel.GetHashCode();
      if (PrimaryEffectId != 0UL) hash ^= PrimaryEffectId.GetHashCode();
      if (giftLabelIcon_ != null) hash ^= GiftLabelIcon.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (Region.Length != 0) hash ^= Region.GetHashCode();
      if (Manual.Length != 0) hash ^= Manual.GetHashCode();
      if (ForCustom != false) hash ^= ForCustom.GetHashCode();
      if (icon_ != null) hash ^= Icon.GetHashCode();
      if (ActionType != 0) hash ^= ActionType.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces JSON text for logging and debugging, not the binary wire format.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to InternalWriteTo through the IBufferMessage interface, so that method is where
      // the bytes actually come from.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields go out in ascending field number order, each only when it holds a non-default
      // value.
      if (image_ != null) {
        // Tag 10 is (1 << 3) | 2: field 1 with the length-delimited wire type, followed by the
        // nested message's length and bytes.
        output.WriteRawTag(10);
        output.WriteMessage(Image);
      }
      if (Describe.Length != 0) {
        // Tag 18 is (2 << 3) | 2, a length-delimited UTF-8 string.
        output.WriteRawTag(18);
        output.WriteString(Describe);
      }
      if (Notify != false) {
        // Tag 24 is (3 << 3) | 0, a varint; a true flag writes the single byte 1.
        output.WriteRawTag(24);
        output.WriteBool(Notify);
      }
      if (Duration != 0UL) {
        output.WriteRawTag(32);
        output.WriteUInt64(Duration);
      }
      if (Id != 0UL) {
        output.WriteRawTag(40);
        output.WriteUInt64(Id);
      }
      if (ForLinkmic != false) {
        output.WriteRawTag(56);
        output.WriteBool(ForLinkmic);
      }
      if (Doodle != false) {
        output.WriteRawTag(64);
        output.WriteBool(Doodle);
      }
      if (ForFansclub != false) {
        output.WriteRawTag(72);
        output.WriteBool(ForFansclub);
      }
      if (Combo != false) {
        output.WriteRawTag(80);
        output.WriteBool(Combo);
      }
      if (Type != 0) {
        output.WriteRawTag(88);
        output.WriteUInt32(Type);
      }
      if (DiamondCount != 0) {
        output.WriteRawTag(96);
        output.WriteUInt32(DiamondCount);
      }
      if (IsDisplayedOnPanel != false) {
        output.WriteRawTag(104);
        output.WriteBool(IsDisplayedOnPanel);
      }
      if (PrimaryEffectId != 0UL) {
        output.WriteRawTag(112);
        output.WriteUInt64(PrimaryEffectId);
      }
      if (giftLabelIcon_ != null) {
        output.WriteRawTag(122);
        output.WriteMessage(GiftLabelIcon);
      }
      if (Name.Length != 0) {
        // Field 16 needs two tag bytes: (16 << 3) | 2 = 130, which as a varint is 0x82 0x01, hence
        // the pair 130, 1.
        output.WriteRawTag(130, 1);
        output.WriteString(Name);
      }
      if (Region.Length != 0) {
        output.WriteRawTag(138, 1);
        output.WriteString(Region);
      }
      if (Manual.Length != 0) {
        output.WriteRawTag(146, 1);
        output.WriteString(Manual);
      }
      if (ForCustom != false) {
        output.WriteRawTag(152, 1);
        output.WriteBool(ForCustom);
      }
      if (icon_ != null) {
        // (21 << 3) | 2 = 170, encoded as the varint bytes 170, 1.
        output.WriteRawTag(170, 1);
        output.WriteMessage(Icon);
      }
      if (ActionType != 0) {
        output.WriteRawTag(176, 1);
        output.WriteUInt32(ActionType);
      }
      // Unknown fields are written last, after every known field, in the order they were
      // collected.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Must add up the same fields under the same conditions as InternalWriteTo, or buffers sized
      // from this value will not match the bytes written.
      int size = 0;
      if (image_ != null) {
        // One byte for the tag plus the nested message size, which counts its length prefix as
        // well.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Image);
      }
      if (Describe.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Describe);
      }
      if (Notify != false) {
        // One tag byte plus one byte for the bool value, which always fits in a single varint
        // byte.
        size += 1 + 1;
      }
      if (Duration != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Duration);
      }
      if (Id != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Id);
      }
      if (ForLinkmic != false) {
        size += 1 + 1;
      }
      if (Doodle != false) {
        size += 1 + 1;
      }
      if (ForFansclub != false) {
        size += 1 + 1;
      }
      if (Combo != false) {
        size += 1 + 1;
      }
      if (Type != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Type);
      }
      if (DiamondCount != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(DiamondCount);
      }
      if (IsDisplayedOnPanel != false) {
        size += 1 + 1;
      }
      if (PrimaryEffectId != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(PrimaryEffectId);
      }
      if (giftLabelIcon_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GiftLabelIcon);
      }
      if (Name.Length != 0) {
        // Fields 16 and above use two-byte tags, so the tag cost here is 2 instead of 1.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (Region.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Region);
      }
      if (Manual.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Manual);
      }
      if (ForCustom != false) {
        // Two tag bytes for field 19 plus one byte for the true value.
        size += 2 + 1;
      }
      if (icon_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Icon);
      }
      if (ActionType != 0) {
        // The value cost varies with magnitude: for example 150 needs two varint bytes, so this
        // field would add 2 + 2 = 4.
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(ActionType);
      }
      // Counts the bytes the unknown set will write, so round-tripped unknown data is sized too.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(GiftStruct? other) {
      // A null source is treated as nothing to merge, leaving this message unchanged.
      if (other == null) {
        return;
      }
      // Nested messages merge field by field into the existing instance instead of replacing it,
      // creating an empty one first if this side has none.
      if (other.image_ != null) {
        if (image_ == null) {
          Image = new global::Barrage.Protocol.Protobuf.Image();
        }
        Image.MergeFrom(other.Image);
      }
      // Scalars and strings are copied only when the source holds a non-default value, so merging
      // can never reset a field back to zero, false or empty.
      if (other.Describe.Length != 0) {
        Describe = other.Describe;
      }
      if (other.Notify != false) {
        Notify = other.Notify;
      }
      if (other.Duration != 0UL) {
        Duration = other.Duration;
      }
      if (other.Id != 0UL) {
        Id = other.Id;
      }
      if (other.ForLinkmic != false) {
        ForLinkmic = other.ForLinkmic;
      }
      if (other.Doodle != false) {
        Doodle = other.Doodle;
      }
      if (other.ForFansclub != false) {
        ForFansclub = other.ForFansclub;
      }
      if (other.Combo != false) {
        Combo = other.Combo;
      }
      if (other.Type != 0) {
        Type = other.Type;
      }
      if (other.DiamondCount != 0) {
        DiamondCount = other.DiamondCount;
      }
      if (other.IsDisplayedOnPanel != false) {
        IsDisplayedOnPanel = other.IsDisplayedOnPanel;
      }
      if (other.PrimaryEffectId != 0UL) {
        PrimaryEffectId = other.PrimaryEffectId;
      }
      if (other.giftLabelIcon_ != null) {
        if (giftLabelIcon_ == null) {
          GiftLabelIcon = new global::Barrage.Protocol.Protobuf.Image();
        }
        GiftLabelIcon.MergeFrom(other.GiftLabelIcon);
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.Region.Length != 0) {
        Region = other.Region;
      }
      if (other.Manual.Length != 0) {
        Manual = other.Manual;
      }
      if (other.ForCustom != false) {
        ForCustom = other.ForCustom;
      }
      if (other.icon_ != null) {
        if (icon_ == null) {
          Icon = new global::Barrage.Protocol.Protobuf.Image();
        }
        Icon.MergeFrom(other.Icon);
      }
      if (other.ActionType != 0) {
        ActionType = other.ActionType;
      }
      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // Hands off to InternalMergeFrom through the IBufferMessage interface; existing field values
      // are overwritten or merged, not cleared first.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 when the input is used up, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag not matched below, including a known field number arriving with an
            // unexpected wire type, is stored as an unknown field instead of being dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // If field 1 appears more than once, each occurrence is merged into the same Image
          // rather than replacing it.
          case 10: {
            if (image_ == null) {
              Image = new global::Barrage.Protocol.Protobuf.Image();
            }
            // Reads the length prefix, then parses that many bytes into the nested message.
            input.ReadMessage(Image);
            break;
          }
          case 18: {
            // A repeated scalar or string field simply overwrites, so the last occurrence in the
            // input wins.
            Describe = input.ReadString();
            break;
          }
          case 24: {
            Notify = input.ReadBool();
            break;
          }
          case 32: {
            Duration = input.ReadUInt64();
            break;
          }
          case 40: {
            Id = input.ReadUInt64();
            break;
          }
          case 56: {
            ForLinkmic = input.ReadBool();
            break;
          }
          case 64: {
            Doodle = input.ReadBool();
            break;
          }
          case 72: {
            ForFansclub = input.ReadBool();
            break;
          }
          case 80: {
            Combo = input.ReadBool();
            break;
          }
          case 88: {
            Type = input.ReadUInt32();
            break;
          }
          case 96: {
            DiamondCount = input.ReadUInt32();
            break;
          }
          case 104: {
            IsDisplayedOnPanel = input.ReadBool();
            break;
          }
          case 112: {
            PrimaryEffectId = input.ReadUInt64();
            break;
          }
          case 122: {
            if (giftLabelIcon_ == null) {
              GiftLabelIcon = new global::Barrage.Protocol.Protobuf.Image();
            }
            input.ReadMessage(GiftLabelIcon);
            break;
          }
          case 130: {
            // The switch matches the full tag value 130 from the two-byte encoding of field 16,
            // read as a single varint.
            Name = input.ReadString();
            break;
          }
          case 138: {
            Region = input.ReadString();
            break;
          }
          case 146: {
            Manual = input.ReadString();
            break;
          }
          case 152: {
            ForCustom = input.ReadBool();
            break;
          }
          case 170: {
            // As with fields 1 and 15, the Image is created only when absent, so repeated
            // occurrences accumulate into one instance.
            if (icon_ == null) {
              Icon = new global::Barrage.Protocol.Protobuf.Image();
            }
            input.ReadMessage(Icon);
            break;
          }
          case 176: {
            ActionType = input.ReadUInt32();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
