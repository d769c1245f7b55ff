namespace BravaVex.Core.Protocol;

// The address of any record in the space.
public readonly record struct RecordKey(RecordKind Kind, Guid Id)
{
	/// <summary>
	/// Format "D" gives the hyphenated Guid without braces, so keys print as kind, space, then id.
	/// </summary>
	public override string ToString() => $"{Kind} {Id:D}";
}

// A record-level change. A tombstone is its own kind of Change:
// Key + Deleted, no payload.
public sealed record Change
{
	public RecordKey Key { get; init; }
	public bool Deleted { get; init; }
	public byte[] Payload { get; init; } = Array.Empty<byte>();
	public RecordKey[] Refs { get; init; } = Array.Empty<RecordKey>();
	public long Seq { get; init; }
	public Guid AuthorId { get; init; }
	// The author's local op counter for this change.
	public long ClientOpId { get; init; }

	/// <summary>
	/// Payload and Refs keep their empty-array defaults, so a tombstone never holds null arrays;
	/// Seq, AuthorId and ClientOpId stay zero.
	/// </summary>
	public static Change Tombstone(RecordKey key) => new() { Key = key, Deleted = true };
}
