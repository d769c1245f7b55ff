namespace BravaVex.Core.Protocol;

using System.Buffers.Binary;
using System.Text;

/// <summary>Binary read and write helpers for ids, keys, blobs, counts and changes.</summary>
public static class Wire
{
    /// <summary>UTF-8 without the byte-order mark, so the same bytes come out everywhere.</summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>A writer or reader over the stream, in UTF-8, that leaves the stream open.</summary>
    public static BinaryWriter CreateWriter(Stream stream) => new BinaryWriter(stream, Utf8, leaveOpen: true);
    public static BinaryReader CreateReader(Stream stream) => new BinaryReader(stream, Utf8, leaveOpen: true);

    // Guids go on the wire as their 16 raw bytes, not as the 36-character text form.
    public static void WriteGuid(this BinaryWriter writer, Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        value.TryWriteBytes(bytes);    // the same layout Guid.ToByteArray / Guid(byte[]) use
        writer.Write(bytes);
    }

    public static Guid ReadGuid(this BinaryReader reader)
    {
        Span<byte> bytes = stackalloc byte[16];
        for (var filled = 0; filled < bytes.Length; )
        {
            // Read may return fewer than the requested bytes even mid-stream, so the loop keeps
            // filling until all 16 arrive.
            var got = reader.Read(bytes[filled..]);     // may return fewer than asked for; 0 means the end
            if (got == 0) throw new EndOfStreamException();
            filled += got;
        }
        return new Guid(bytes);
    }

    public static void WriteBlob(this BinaryWriter writer, byte[] value)
    {
        // The length goes first as a 7-bit varint, so ReadBlob can check it against the bytes left
        // before allocating.
        writer.Write7BitEncodedInt(value.Length);
        writer.Write(value);
    }

    public static byte[] ReadBlob(this BinaryReader reader)
    {
        var length = reader.ReadCount();
        if (length == 0) return Array.Empty<byte>();

        var bytes = reader.ReadBytes(length);
        // ReadBytes legally returns less when the stream ends - which for a stream wrapping one
        // frame's body means the frame declared a payload larger than itself. Handing back a short
        // blob would quietly build a wrong element instead of stopping the read.
        if (bytes.Length != length) throw new EndOfStreamException();
        return bytes;
    }

    public static void WriteCount(this BinaryWriter writer, int count) => writer.Write7BitEncodedInt(count);

    /// <summary>
    /// A count or length that has to be backed by bytes already in the message. A frame's length
    /// prefix, an array of ids, a blob: all of them get handed to an allocation or a loop of fixed
    /// size, so none of them have any business naming more than what is actually there.
    /// </summary>
    public static int ReadCount(this BinaryReader reader)
    {
        var count = reader.Read7BitEncodedInt();
        var stream = reader.BaseStream;
        // The bound is checked only on seekable streams, such as a MemoryStream over a frame body;
        // on a network stream only the sign is checked.
        if (count < 0 || (stream.CanSeek && count > stream.Length - stream.Position))
            throw new InvalidDataException($"Corrupt data: a count of {count} doesn't fit in what is left of the message.");
        return count;
    }

    public static void WriteKey(this BinaryWriter writer, RecordKey key)
    {
        // The kind is cast to one byte, so only kinds with values 0 to 255 survive the round trip.
        writer.Write((byte)key.Kind);
        writer.WriteGuid(key.Id);
    }

    public static RecordKey ReadKey(this BinaryReader reader) =>
        new RecordKey((RecordKind)reader.ReadByte(), reader.ReadGuid());

    /// <summary>Everything a peer needs to apply a change, ids and all.</summary>
    public static void WriteChange(this BinaryWriter writer, Change change)
    {
        // ReadChange reads fields in exactly this order, so any change here has to be matched
        // there.
        writer.WriteKey(change.Key);
        writer.Write(change.Deleted);
        writer.WriteBlob(change.Payload);
        writer.WriteCount(change.Refs.Length);
        foreach (var reference in change.Refs) writer.WriteKey(reference);
        writer.Write(change.Seq);
        writer.WriteGuid(change.AuthorId);
        writer.Write(change.ClientOpId);
    }

    public static Change ReadChange(this BinaryReader reader)
    {
        var key = reader.ReadKey();
        var deleted = reader.ReadBoolean();
        var payload = reader.ReadBlob();
        // The count is checked against the remaining bytes before the array is made, so a corrupt
        // count can't force a huge allocation.
        var refs = new RecordKey[reader.ReadCount()];
        for (var i = 0; i < refs.Length; i++) refs[i] = reader.ReadKey();
        return new Change
        {
            Key = key, Deleted = deleted, Payload = payload, Refs = refs,
            Seq = reader.ReadInt64(), AuthorId = reader.ReadGuid(), ClientOpId = reader.ReadInt64(),
        };
    }
}
