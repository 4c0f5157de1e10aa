/*
 * Defines two Protocol Buffers message classes: Response, which carries a batch of Message items
 * together with cursors, timing values, a string map and flags, and SpecifiedDisplayText, which
 * declares no fields. Parsing runs from Parser or MergeFrom(CodedInputStream) into
 * InternalMergeFrom, which switches on each wire tag. Serializing runs from WriteTo into
 * InternalWriteTo, and CalculateSize must count exactly the bytes that InternalWriteTo emits.
 * Fields holding their default value (empty string, zero, false) are neither written nor copied by
 * MergeFrom. Tags a class does not recognise are kept in _unknownFields and written back out, so
 * the bytes survive a parse-and-write round trip.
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
  /// In the debugger, a Response is shown as the JSON text that ToString produces.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class Response : pb::IMessage<Response>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser for the whole process; for each parse it builds an empty Response through
    /// the lambda and then merges the input bytes into it.
    /// </summary>
    private static readonly pb::MessageParser<Response> _parser = new pb::MessageParser<Response>(() => new Response());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Response> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 22 in the reflection descriptor's message list must match where this message is
      // declared in the schema; with a wrong index, reflection and JSON formatting would describe
      // a different message.
      get { return global::Barrage.Protocol.Protobuf.Tiktok2Reflection.Descriptor.MessageTypes[22]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Stays null until a tag this class does not know is read or merged in; InternalWriteTo writes
    /// it back last, so unrecognised data is not lost on re-serialization.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// 消息列表
    /// </summary>
    public const int MessagesListFieldNumber = 1;
    /// <summary>
    /// Tag 10 is field 1 shifted left three bits, combined with wire type 2 (length-delimited), so
    /// each list element goes on the wire as its own tagged record.
    /// </summary>
    private static readonly pb::FieldCodec<global::Barrage.Protocol.Protobuf.Message> _repeated_messagesList_codec
        = pb::FieldCodec.ForMessage(10, global::Barrage.Protocol.Protobuf.Message.Parser);
    /// <summary>
    /// Readonly and never null; there is no setter, so callers change the list in place through
    /// MessagesList.
    /// </summary>
    private readonly pbc::RepeatedField<global::Barrage.Protocol.Protobuf.Message> messagesList_ = new pbc::RepeatedField<global::Barrage.Protocol.Protobuf.Message>();

    /// <summary>
    /// 游标
    /// </summary>
    public const int CursorFieldNumber = 2;
    /// <summary>
    /// String fields start as "" rather than null, so the Length checks in writing, sizing, hashing
    /// and merging never meet a null.
    /// </summary>
    private string cursor_ = "";

    /// <summary>
    /// 拉取间隔(ms)
    /// </summary>
    public const int FetchIntervalFieldNumber = 3;
    /// <summary>
    /// Zero counts as unset, so a zero interval is never sent.
    /// </summary>
    private long fetchInterval_;
    /// <summary>
    /// 服务端时间戳(ms)
    /// </summary>
    public const int NowFieldNumber = 4;
    private long now_;

    /// <summary>
    /// 内部扩展
    /// </summary>
    public const int InternalExtFieldNumber = 5;
    private string internalExt_ = "";

    /// <summary>
    /// 拉取模式
    /// </summary>
    public const int FetchTypeFieldNumber = 6;
    /// <summary>
    /// Held as a plain int; the code puts no range on it, and only zero is treated as unset.
    /// </summary>
    private int fetchType_;

    /// <summary>
    /// 路由参数
    /// </summary>
    public const int RouteParamsMapFieldNumber = 7;
    /// <summary>
    /// Each map entry travels as a nested record with the key under tag 10 (entry field 1) and the
    /// value under tag 18 (entry field 2), and the whole entry under tag 58, which is 7 &lt;&lt; 3
    /// | 2.
    /// </summary>
    private static readonly pbc::MapField<string, string>.Codec _map_routeParamsMap_codec
        = new pbc::MapField<string, string>.Codec(pb::FieldCodec.ForString(10), pb::FieldCodec.ForString(18), 58);
    /// <summary>
    /// Readonly and never null, like the message list; callers edit its entries through
    /// RouteParamsMap.
    /// </summary>
    private readonly pbc::MapField<string, string> routeParamsMap_ = new pbc::MapField<string, string>();

    /// <summary>
    /// 心跳间隔(ms)
    /// </summary>
    public const int HeartbeatDurationFieldNumber = 8;
    private long heartbeatDuration_;

    /// <summary>
    /// 是否需要ACK
    /// </summary>
    public const int NeedAckFieldNumber = 9;
    private bool needAck_;

    /// <summary>
    /// 推送服务器
    /// </summary>
    public const int PushServerFieldNumber = 10;
    private string pushServer_ = "";

    /// <summary>
    /// 是否首次
    /// </summary>
    public const int IsFirstFieldNumber = 11;
    /// <summary>
    /// Carried as text, so only an empty string counts as unset; any non-empty value, whatever it
    /// reads as, gets written.
    /// </summary>
    private string isFirst_ = "";

    /// <summary>
    /// 评论历史游标
    /// </summary>
    public const int HistoryCommentCursorFieldNumber = 12;
    private string historyCommentCursor_ = "";

    /// <summary>
    /// 历史消息已全部拉取
    /// </summary>
    public const int HistoryNoMoreFieldNumber = 13;
    private bool historyNoMore_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Response() {
    }

    /// <summary>
    /// The list and the map are copied through their own Clone methods, so the copy does not share
    /// those collections with the source; strings are immutable and can be shared as they are.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Response(Response other) : this() {
      messagesList_ = other.messagesList_.Clone();
      cursor_ = other.cursor_;
      fetchInterval_ = other.fetchInterval_;
      now_ = other.now_;
      internalExt_ = other.internalExt_;
      fetchType_ = other.fetchType_;
      routeParamsMap_ = other.routeParamsMap_.Clone();
      heartbeatDuration_ = other.heartbeatDuration_;
      needAck_ = other.needAck_;
      pushServer_ = other.pushServer_;
      isFirst_ = other.isFirst_;
      historyCommentCursor_ = other.historyCommentCursor_;
      historyNoMore_ = other.historyNoMore_;
      // Cloning a null unknown-field set gives null, so a source without unknown data yields a
      // copy without it.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Response Clone() {
      return new Response(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Barrage.Protocol.Protobuf.Message> MessagesList {
      get { return messagesList_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Cursor {
      get { return cursor_; }
      set {
        // Null is refused with an ArgumentNullException; clear the field by assigning "" instead.
        cursor_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long FetchInterval {
      get { return fetchInterval_; }
      set {
        fetchInterval_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Now {
      get { return now_; }
      set {
        now_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string InternalExt {
      get { return internalExt_; }
      set {
        internalExt_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int FetchType {
      get { return fetchType_; }
      set {
        fetchType_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, string> RouteParamsMap {
      get { return routeParamsMap_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long HeartbeatDuration {
      get { return heartbeatDuration_; }
      set {
        heartbeatDuration_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool NeedAck {
      get { return needAck_; }
      set {
        needAck_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string PushServer {
      get { return pushServer_; }
      set {
        pushServer_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string IsFirst {
      get { return isFirst_; }
      set {
        isFirst_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string HistoryCommentCursor {
      get { return historyCommentCursor_; }
      set {
        historyCommentCursor_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HistoryNoMore {
      get { return historyNoMore_; }
      set {
        historyNoMore_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Any object that is not a Response becomes null through the as cast, and the typed overload
      // then returns false.
      return Equals(other as Response);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Response other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // List equality compares the elements pairwise in order, so the same messages in a different
      // order are not equal.
      if(!messagesList_.Equals(other.messagesList_)) return false;
      if (Cursor != other.Cursor) return false;
      if (FetchInterval != other.FetchInterval) return false;
      if (Now != other.Now) return false;
      if (InternalExt != other.InternalExt) return false;
      if (FetchType != other.FetchType) return false;
      if (!RouteParamsMap.Equals(other.RouteParamsMap)) return false;
      if (HeartbeatDuration != other.HeartbeatDuration) return false;
      if (NeedAck != other.NeedAck) return false;
      if (PushServer != other.PushServer) return false;
      if (IsFirst != other.IsFirst) return false;
      if (HistoryCommentCursor != other.HistoryCommentCursor) return false;
      if (HistoryNoMore != other.HistoryNoMore) return false;
      // The static object.Equals treats two null unknown sets as equal and a null set as unequal
      // to a non-null one.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that is not at its default, so two
      // instances that are equal under Equals get the same value.
      int hash = 1;
      hash ^= messagesList_.GetHashCode();
      if (Cursor.Length != 0) hash ^= Cursor.GetHashCode();
      if (FetchInterval != 0L) hash ^= FetchInterval.GetHashCode();
      if (Now != 0L) hash ^= Now.GetHashCode();
      if (InternalExt.Length != 0) hash ^= InternalExt.GetHashCode();
      if (FetchType != 0) hash ^= FetchType.GetHashCode();
      hash ^= RouteParamsMap.GetHashCode();
      if (HeartbeatDuration != 0L) hash ^= HeartbeatDuration.GetHashCode();
      if (NeedAck != false) hash ^= NeedAck.GetHashCode();
      if (PushServer.Length != 0) hash ^= PushServer.GetHashCode();
      if (IsFirst.Length != 0) hash ^= IsFirst.GetHashCode();
      if (HistoryCommentCursor.Length != 0) hash ^= HistoryCommentCursor.GetHashCode();
      if (HistoryNoMore != false) hash ^= HistoryNoMore.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Gives JSON-style text meant for logs and debugging, not a stable format to parse.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage hands control to InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields go out in ascending field number, with unknown fields last; the list writes nothing
      // when it is empty.
      messagesList_.WriteTo(ref output, _repeated_messagesList_codec);
      if (Cursor.Length != 0) {
        // 18 is 2 << 3 | 2: field 2, length-delimited.
        output.WriteRawTag(18);
        output.WriteString(Cursor);
      }
      if (FetchInterval != 0L) {
        // 24 is 3 << 3 | 0: field 3, varint.
        output.WriteRawTag(24);
        output.WriteInt64(FetchInterval);
      }
      if (Now != 0L) {
        output.WriteRawTag(32);
        output.WriteInt64(Now);
      }
      if (InternalExt.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(InternalExt);
      }
      if (FetchType != 0) {
        output.WriteRawTag(48);
        output.WriteInt32(FetchType);
      }
      // Writes one tag-58 record for each map entry, and nothing when the map is empty.
      routeParamsMap_.WriteTo(ref output, _map_routeParamsMap_codec);
      if (HeartbeatDuration != 0L) {
        output.WriteRawTag(64);
        output.WriteInt64(HeartbeatDuration);
      }
      if (NeedAck != false) {
        output.WriteRawTag(72);
        output.WriteBool(NeedAck);
      }
      if (PushServer.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(PushServer);
      }
      if (IsFirst.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(IsFirst);
      }
      if (HistoryCommentCursor.Length != 0) {
        output.WriteRawTag(98);
        output.WriteString(HistoryCommentCursor);
      }
      if (HistoryNoMore != false) {
        // 104 is 13 << 3 | 0: field 13, varint.
        output.WriteRawTag(104);
        output.WriteBool(HistoryNoMore);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must add up the same bytes that InternalWriteTo writes; each field number here is 15 or
      // lower, so each tag takes one byte, which accounts for the leading 1.
      int size = 0;
      size += messagesList_.CalculateSize(_repeated_messagesList_codec);
      if (Cursor.Length != 0) {
        // The string size covers the length prefix plus the UTF-8 bytes, so Cursor "abc" gives 1 +
        // 1 + 3 = 5 bytes in total.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Cursor);
      }
      if (FetchInterval != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(FetchInterval);
      }
      if (Now != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Now);
      }
      if (InternalExt.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InternalExt);
      }
      if (FetchType != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(FetchType);
      }
      size += routeParamsMap_.CalculateSize(_map_routeParamsMap_codec);
      if (HeartbeatDuration != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(HeartbeatDuration);
      }
      if (NeedAck != false) {
        // One tag byte plus one varint byte, since a bool is written as 0 or 1.
        size += 1 + 1;
      }
      if (PushServer.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PushServer);
      }
      if (IsFirst.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(IsFirst);
      }
      if (HistoryCommentCursor.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(HistoryCommentCursor);
      }
      if (HistoryNoMore != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Response other) {
      // A null source leaves this instance unchanged instead of throwing.
      if (other == null) {
        return;
      }
      // Appends after any existing items; duplicate messages are kept.
      messagesList_.Add(other.messagesList_);
      if (other.Cursor.Length != 0) {
        Cursor = other.Cursor;
      }
      if (other.FetchInterval != 0L) {
        FetchInterval = other.FetchInterval;
      }
      if (other.Now != 0L) {
        Now = other.Now;
      }
      if (other.InternalExt.Length != 0) {
        InternalExt = other.InternalExt;
      }
      if (other.FetchType != 0) {
        FetchType = other.FetchType;
      }
      // An entry whose key already exists here takes the other side's value.
      routeParamsMap_.MergeFrom(other.routeParamsMap_);
      if (other.HeartbeatDuration != 0L) {
        HeartbeatDuration = other.HeartbeatDuration;
      }
      if (other.NeedAck != false) {
        NeedAck = other.NeedAck;
      }
      if (other.PushServer.Length != 0) {
        PushServer = other.PushServer;
      }
      if (other.IsFirst.Length != 0) {
        IsFirst = other.IsFirst;
      }
      if (other.HistoryCommentCursor.Length != 0) {
        HistoryCommentCursor = other.HistoryCommentCursor;
      }
      if (other.HistoryNoMore != false) {
        HistoryNoMore = other.HistoryNoMore;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parses into this existing instance, so values already present stay unless the input
      // overwrites them or adds to them.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // A tag not listed below is stored whole in the unknown set, and so is a known field
            // number that arrives with a different wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each occurrence of tag 10 adds one more Message to the list.
            messagesList_.AddEntriesFrom(ref input, _repeated_messagesList_codec);
            break;
          }
          case 18: {
            // When a scalar field appears more than once, the later value replaces the earlier
            // one.
            Cursor = input.ReadString();
            break;
          }
          case 24: {
            FetchInterval = input.ReadInt64();
            break;
          }
          case 32: {
            Now = input.ReadInt64();
            break;
          }
          case 42: {
            InternalExt = input.ReadString();
            break;
          }
          case 48: {
            FetchType = input.ReadInt32();
            break;
          }
          case 58: {
            // Reads one map entry; if a key shows up twice, the later value wins.
            routeParamsMap_.AddEntriesFrom(ref input, _map_routeParamsMap_codec);
            break;
          }
          case 64: {
            HeartbeatDuration = input.ReadInt64();
            break;
          }
          case 72: {
            // Any non-zero varint reads as true.
            NeedAck = input.ReadBool();
            break;
          }
          case 82: {
            PushServer = input.ReadString();
            break;
          }
          case 90: {
            IsFirst = input.ReadString();
            break;
          }
          case 98: {
            HistoryCommentCursor = input.ReadString();
            break;
          }
          case 104: {
            HistoryNoMore = input.ReadBool();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Declares no fields, so everything parsed into it lands in _unknownFields and is written back
  /// unchanged.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SpecifiedDisplayText : pb::IMessage<SpecifiedDisplayText>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<SpecifiedDisplayText> _parser = new pb::MessageParser<SpecifiedDisplayText>(() => new SpecifiedDisplayText());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SpecifiedDisplayText> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Must be the schema position of this message, the one right after Response.
      get { return global::Barrage.Protocol.Protobuf.Tiktok2Reflection.Descriptor.MessageTypes[23]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SpecifiedDisplayText() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SpecifiedDisplayText(SpecifiedDisplayText other) : this() {
      // Unknown fields are the only state, so copying them copies the whole message.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SpecifiedDisplayText Clone() {
      return new SpecifiedDisplayText(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SpecifiedDisplayText);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SpecifiedDisplayText other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Equality depends only on the preserved unknown data, so two empty instances are equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // An instance with no unknown data always hashes to 1.
      int hash = 1;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // With no unknown data, the instance serializes to zero bytes.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SpecifiedDisplayText other) {
      if (other == null) {
        return;
      }
      // Merging can only add unknown data; a null source is ignored.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Every tag, whatever its number, is kept as unknown data.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
