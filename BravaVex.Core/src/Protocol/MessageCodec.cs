/*
 * Converts protocol messages into length-prefixed binary frames, and received bodies back into
 * messages. EncodeFrame reserves four bytes, lets Write emit the type byte and the fields through
 * a Wire writer, then patches in the length. Decode wraps a body in a read-only stream and lets
 * Read dispatch on its first byte. Write and Read must list each type's fields in the same order
 * and at the same widths, because nothing on the wire names or delimits a field. Lists share one
 * shape, a count followed by the items, and optional values share another, a presence flag
 * followed by the value.
 */
namespace BravaVex.Core.Protocol;

using System.Buffers.Binary;

/// <summary>
/// Turns messages into frames and bodies back into messages. A frame is a 4-byte little-endian
/// body length and the body; the body is the <see cref="MessageType"/> byte and the fields in
/// declaration order, written through <see cref="Wire"/>.
/// </summary>
public static class MessageCodec
{
    /// <summary>
    /// The four zero bytes written first only hold the place of the length. They are overwritten
    /// after the body is in the stream.
    /// </summary>
    public static byte[] EncodeFrame(Message message)
    {
        using var stream = new MemoryStream();
        stream.Write(stackalloc byte[4]);
        // The writer's scope ends before ToArray, so the whole body is in the stream when it is
        // copied out.
        using (var w = Wire.CreateWriter(stream)) Write(w, message);
        var frame = stream.ToArray();
        // The length counts the body only. A Ping body is 1 type byte plus an 8-byte nonce, so it
        // gives a 13-byte frame whose prefix reads 9.
        BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
        return frame;
    }

    /// <summary>
    /// Expects a body without its 4-byte prefix. Exactly one message is read, and any bytes after
    /// it are left unread.
    /// </summary>
    public static Message Decode(byte[] body)
    {
        using var stream = new MemoryStream(body, writable: false);
        using var r = Wire.CreateReader(stream);
        return Read(r);
    }

    /// <summary>
    /// Every case writes its MessageType byte first and then the fields in the order that the
    /// matching arm of Read consumes them. A Message subtype with no case throws ArgumentException.
    /// </summary>
    static void Write(BinaryWriter w, Message message)
    {
        switch (message)
        {
            case HelloMessage m:
                w.Write((byte)MessageType.Hello); w.Write(m.ProtocolVersion); w.WriteGuid(m.ClientId);
                w.Write(m.UserName); w.Write(m.Color); w.Write(m.Machine); w.Write(m.AppVersion);
                break;
            case WelcomeMessage m:
                w.Write((byte)MessageType.Welcome); w.WriteGuid(m.SessionId); w.Write(m.SessionName);
                w.Write(m.Seq); w.Write(m.RecordCount); WriteUsers(w, m.Users);
                break;
            case SnapshotMessage m:
                w.Write((byte)MessageType.Snapshot); w.Write(m.Seq); w.Write(m.IsLast); WriteChanges(w, m.Records);
                break;
            case ProposeMessage m:
                w.Write((byte)MessageType.Propose); WriteChanges(w, m.Changes);
                break;
            case ChangesMessage m:
                w.Write((byte)MessageType.Changes); WriteChanges(w, m.Changes);
                break;
            case RejectedMessage m:
                // The reason travels as a single byte cast from RejectReason. Detail and Current
                // each get a presence flag from WriteOptional.
                w.Write((byte)MessageType.Rejected); w.Write(m.ClientOpId); w.WriteKey(m.Key); w.Write((byte)m.Reason);
                WriteOptional(w, m.Detail, w.Write); WriteOptional(w, m.Current, w.WriteChange);
                break;
            case PresenceMessage m:
                w.Write((byte)MessageType.Presence); WriteOptional(w, m.Selection, s => WriteGuids(w, s));
                WriteOptional(w, m.Camera, c => WriteCamera(w, c)); WriteOptional(w, m.Activity, w.Write); w.WriteGuid(m.Following);
                break;
            case PresenceUpdateMessage m:
                w.Write((byte)MessageType.PresenceUpdate); w.WriteGuid(m.ClientId); WriteOptional(w, m.Selection, s => WriteGuids(w, s));
                WriteOptional(w, m.Camera, c => WriteCamera(w, c)); WriteOptional(w, m.Activity, w.Write); w.WriteGuid(m.Following);
                break;
            case UserJoinedMessage m:
                w.Write((byte)MessageType.UserJoined); WriteUser(w, m.User);
                break;
            case UserLeftMessage m:
                w.Write((byte)MessageType.UserLeft); w.WriteGuid(m.ClientId);
                break;
            case PingMessage m:
                w.Write((byte)MessageType.Ping); w.Write(m.Nonce);
                break;
            case PongMessage m:
                w.Write((byte)MessageType.Pong); w.Write(m.Nonce);
                break;
            case ByeMessage m:
                w.Write((byte)MessageType.Bye); w.Write(m.Reason); w.Write(m.Final);
                break;
            case ProbeMessage m:
                w.Write((byte)MessageType.Probe); w.Write(m.ProtocolVersion);
                break;
            case ProbeReplyMessage m:
                w.Write((byte)MessageType.ProbeReply); w.Write(m.ProtocolVersion); w.WriteGuid(m.SessionId);
                w.Write(m.SessionName); w.Write(m.RecordCount); WriteUsers(w, m.Users);
                break;
            case ChatMessage m:
                w.Write((byte)MessageType.Chat); w.Write(m.Text);
                break;
            case ChatPostedMessage m:
                w.Write((byte)MessageType.ChatPosted); w.WriteGuid(m.ClientId); w.Write(m.UserName); w.Write(m.Color);
                // ToBinary keeps the DateTime's Kind along with its ticks, and Read restores both
                // with DateTime.FromBinary.
                w.Write(m.TimeUtc.ToBinary()); w.Write(m.Text); w.Write(m.Earlier);
                break;
            case CallStateMessage m:
                w.Write((byte)MessageType.CallState); w.Write(m.InCall); w.Write(m.Muted); w.Write(m.NeedTicket);
                break;
            case CallTicketMessage m:
                w.Write((byte)MessageType.CallTicket); w.WriteGuid(m.Ticket);
                break;
            case CallMembersMessage m:
                w.Write((byte)MessageType.CallMembers); w.WriteCount(m.Members.Count);
                foreach (var member in m.Members) { w.WriteGuid(member.ClientId); w.Write(member.Muted); }
                break;
            case VoiceHelloMessage m:
                w.Write((byte)MessageType.VoiceHello); w.WriteGuid(m.ClientId); w.WriteGuid(m.Ticket);
                break;
            case VoiceFrameMessage m:
                w.Write((byte)MessageType.VoiceFrame); w.Write(m.Seq); w.WriteBlob(m.Data);
                break;
            case VoicePostedMessage m:
                w.Write((byte)MessageType.VoicePosted); w.WriteGuid(m.ClientId); w.Write(m.Seq); w.WriteBlob(m.Data);
                break;
            // Only the raw type byte is written back. Read builds UnknownMessage from the type
            // byte alone and never reads the fields that followed it, so they cannot be re-sent.
            case UnknownMessage m:
                w.Write(m.Type);
                break;
            default:
                throw new ArgumentException($"{message.GetType().Name} has no wire form.", nameof(message));
        }
    }

    static Message Read(BinaryReader r)
    {
        // The byte is cast to MessageType without a range check. A value with no arm below falls
        // through to UnknownMessage.
        var type = r.ReadByte();
        // C# evaluates constructor arguments left to right, so each arm consumes the body in the
        // order its arguments appear. Reordering the arguments changes the wire layout.
        return (MessageType)type switch
        {
            MessageType.Hello => new HelloMessage(r.ReadInt32(), r.ReadGuid(), r.ReadString(), r.ReadInt32(), r.ReadString(), r.ReadString()),
            MessageType.Welcome => new WelcomeMessage(r.ReadGuid(), r.ReadString(), r.ReadInt64(), r.ReadInt32(), ReadUsers(r)),
            MessageType.Snapshot => new SnapshotMessage(r.ReadInt64(), r.ReadBoolean(), ReadChanges(r)),
            MessageType.Propose => new ProposeMessage(ReadChanges(r)),
            MessageType.Changes => new ChangesMessage(ReadChanges(r)),
            MessageType.Rejected => new RejectedMessage(r.ReadInt64(), r.ReadKey(), (RejectReason)r.ReadByte(),
                ReadOptional(r, r.ReadString), ReadOptional(r, r.ReadChange)),
            MessageType.Presence => new PresenceMessage(ReadOptional(r, () => ReadGuids(r))!,
                ReadOptional(r, () => ReadCamera(r)), ReadOptional(r, r.ReadString), r.ReadGuid()),
            MessageType.PresenceUpdate => new PresenceUpdateMessage(r.ReadGuid(), ReadOptional(r, () => ReadGuids(r))!,
                ReadOptional(r, () => ReadCamera(r)), ReadOptional(r, r.ReadString), r.ReadGuid()),
            MessageType.UserJoined => new UserJoinedMessage(ReadUser(r)),
            MessageType.UserLeft => new UserLeftMessage(r.ReadGuid()),
            MessageType.Ping => new PingMessage(r.ReadInt64()),
            MessageType.Pong => new PongMessage(r.ReadInt64()),
            MessageType.Bye => new ByeMessage(r.ReadString(), r.ReadBoolean()),
            MessageType.Probe => new ProbeMessage(r.ReadInt32()),
            MessageType.ProbeReply => new ProbeReplyMessage(r.ReadInt32(), r.ReadGuid(), r.ReadString(), r.ReadInt32(), ReadUsers(r)),
            MessageType.Chat => new ChatMessage(r.ReadString()),
            MessageType.ChatPosted => new ChatPostedMessage(r.ReadGuid(), r.ReadString(), r.ReadInt32(),
                DateTime.FromBinary(r.ReadInt64()), r.ReadString(), r.ReadBoolean()),
            MessageType.CallState => new CallStateMessage(r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean()),
            MessageType.CallTicket => new CallTicketMessage(r.ReadGuid()),
            MessageType.CallMembers => new CallMembersMessage(ReadList(r, () => new CallMember(r.ReadGuid(), r.ReadBoolean()))),
            MessageType.VoiceHello => new VoiceHelloMessage(r.ReadGuid(), r.ReadGuid()),
            MessageType.VoiceFrame => new VoiceFrameMessage(r.ReadUInt32(), r.ReadBlob()),
            MessageType.VoicePosted => new VoicePostedMessage(r.ReadGuid(), r.ReadUInt32(), r.ReadBlob()),
            _ => new UnknownMessage(type),
        };
    }

    /// <summary>
    /// Writes one bool, true when a value is present, and then the value through write only in that
    /// case. A null Activity therefore costs one byte.
    /// </summary>
    static void WriteOptional<T>(BinaryWriter w, T? value, Action<T> write) where T : notnull
    {
        w.Write(value is not null);
        if (value is not null) write(value);
    }

    /// <summary>
    /// When the flag is false, read is never called and default(T) comes back: null for a reference
    /// type, or the zero value for a non-nullable value type.
    /// </summary>
    static T? ReadOptional<T>(BinaryReader r, Func<T> read) => r.ReadBoolean() ? read() : default;

    /// <summary>
    /// The count from ReadCount drives the loop down to zero, so a count of zero gives an empty
    /// list and read is never called.
    /// </summary>
    static List<T> ReadList<T>(BinaryReader r, Func<T> read)
    {
        var list = new List<T>();
        for (var count = r.ReadCount(); count > 0; count--) list.Add(read());
        return list;
    }

    /// <summary>
    /// The count has to come before the items, because ReadList uses it to know how many items to
    /// read. WriteGuids and WriteUsers follow the same pattern.
    /// </summary>
    static void WriteChanges(BinaryWriter w, IReadOnlyList<Change> changes)
    {
        w.WriteCount(changes.Count);
        foreach (var change in changes) w.WriteChange(change);
    }

    static List<Change> ReadChanges(BinaryReader r) => ReadList(r, r.ReadChange);

    static void WriteGuids(BinaryWriter w, IReadOnlyList<Guid> ids)
    {
        w.WriteCount(ids.Count);
        foreach (var id in ids) w.WriteGuid(id);
    }

    static List<Guid> ReadGuids(BinaryReader r) => ReadList(r, r.ReadGuid);

    /// <summary>
    /// The field order ClientId, Name, Color, Machine must match ReadUser. This one layout serves
    /// Welcome, ProbeReply and UserJoined.
    /// </summary>
    static void WriteUser(BinaryWriter w, UserInfo user)
    {
        w.WriteGuid(user.ClientId); w.Write(user.Name); w.Write(user.Color); w.Write(user.Machine);
    }

    static UserInfo ReadUser(BinaryReader r) => new(r.ReadGuid(), r.ReadString(), r.ReadInt32(), r.ReadString());

    static void WriteUsers(BinaryWriter w, IReadOnlyList<UserInfo> users)
    {
        w.WriteCount(users.Count);
        foreach (var user in users) WriteUser(w, user);
    }

    static List<UserInfo> ReadUsers(BinaryReader r) => ReadList(r, () => ReadUser(r));

    static void WriteCamera(BinaryWriter w, CameraInfo camera)
    {
        // Location, Target and Up each go out as X, Y, Z, followed by the lens length, the
        // perspective flag, the width and the height. When every number is written as a double,
        // that comes to 12 doubles and 1 bool, 97 bytes in all.
        foreach (var v in new[] { camera.Location, camera.Target, camera.Up }) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        w.Write(camera.LensLength); w.Write(camera.IsPerspective); w.Write(camera.Width); w.Write(camera.Height);
    }

    static CameraInfo ReadCamera(BinaryReader r)
    {
        // Vec runs three times in argument order, so the vectors come back as Location, Target,
        // Up, matching WriteCamera.
        Vec3 Vec() => new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        return new CameraInfo(Vec(), Vec(), Vec(), r.ReadDouble(), r.ReadBoolean(), r.ReadDouble(), r.ReadDouble());
    }
}
