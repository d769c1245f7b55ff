/*
 * Checks that every message type survives MessageCodec. Each message is framed, its length prefix
 * is checked, and the body is decoded. The result is compared with the original by type and by
 * JSON form. A second test pins down how Decode treats a type byte it does not know, compared with
 * a known type whose body doesn't parse.
 */
using System.Buffers.Binary;
using System.Text.Json;
using BravaVex.Core.Protocol;

namespace BravaVex.Core.Tests;

public class MessageCodecTests
{
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();
    static readonly RecordKey Key = new(RecordKind.Object, A);
    /// <summary>
    /// One change with every field set, reused across messages, so any field the codec drops shows
    /// up as a JSON difference.
    /// </summary>
    static readonly Change Change = new() { Key = Key, Payload = [1, 2, 3], Refs = [new(RecordKind.Layer, B)], Seq = 7, AuthorId = B, ClientOpId = 9 };
    static readonly UserInfo User = new(A, "Ann", 0xFF0000, "box");
    static readonly CameraInfo Camera = new(new(1, 2, 3), new(4, 5, 6), new(0, 0, 1), 50, true, 10, 20);

    /// <summary>
    /// Optional parts appear both filled and null (RejectedMessage, PresenceMessage,
    /// PresenceUpdateMessage), and VoiceFrameMessage uses uint.MaxValue, so absent values and the
    /// top of that range are covered.
    /// </summary>
    public static TheoryData<Message> EveryType => new()
    {
        new HelloMessage(2, A, "Ann", 5, "box", "1.0.0"),
        new WelcomeMessage(A, "Friday", 12, 3, [User]),
        new SnapshotMessage(12, true, [Change, Change.Tombstone(Key)]),
        new ProposeMessage([Change]),
        new ChangesMessage([Change]),
        new RejectedMessage(9, Key, RejectReason.InUse, "Ann", Change),
        new RejectedMessage(9, Key, RejectReason.HasDependents, null, null),
        new PresenceMessage([A, B], Camera, "Moving", B),
        new PresenceMessage(null!, null, null),
        new PresenceUpdateMessage(A, [B], Camera, "Drawing", A),
        new PresenceUpdateMessage(A, null!, null, null),
        new UserJoinedMessage(User),
        new UserLeftMessage(A),
        new PingMessage(42),
        new PongMessage(42),
        new ByeMessage("Bye", true),
        new ProbeMessage(2),
        new ProbeReplyMessage(2, A, "Friday", 3, [User]),
        new ChatMessage("hello"),
        new ChatPostedMessage(A, "Ann", 5, new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc), "hello", true),
        new CallStateMessage(true, false, true),
        new CallTicketMessage(B),
        new CallMembersMessage([new CallMember(A, true), new CallMember(B, false)]),
        new VoiceHelloMessage(A, B),
        new VoiceFrameMessage(uint.MaxValue, [9, 8]),
        new VoicePostedMessage(A, 3, [7]),
    };

    [Theory]
    [MemberData(nameof(EveryType))]
    public void EveryMessageSurvivesTheWire(Message message)
    {
        var frame = MessageCodec.EncodeFrame(message);
        // The first four bytes give the body length as a little-endian Int32. For example, a
        // 10-byte body makes a 14-byte frame that starts with 10.
        Assert.Equal(frame.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(frame));

        var decoded = MessageCodec.Decode(frame[4..]);
        Assert.Equal(message.GetType(), decoded.GetType());
        // Compared as JSON because record equality compares arrays and lists by reference, so a
        // decoded Payload or Refs would never equal the original.
        Assert.Equal(JsonSerializer.Serialize(message, message.GetType()), JsonSerializer.Serialize(decoded, decoded.GetType()));
    }

    [Fact]
    public void AnUnknownTypeIsKeptNotThrown()
    {
        // The first byte is the type. An unknown one, here 200, is kept as an UnknownMessage
        // holding that byte, while a known type with a bad body throws.
        Assert.Equal(new UnknownMessage(200), MessageCodec.Decode([200, 1, 2]));
        Assert.Throws<InvalidDataException>(() => MessageCodec.Decode([(byte)MessageType.Propose, 100]));
    }
}
