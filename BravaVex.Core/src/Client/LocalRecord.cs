using BravaVex.Core.Protocol;

namespace BravaVex.Core.Client;

/// <summary>A table record ready for upload: encoded payload + referenced record identities.</summary>
public sealed record LocalRecord(byte[] Payload, RecordKey[] Refs)
{
    /// <summary>A record that refers to no other.</summary>
    public LocalRecord(byte[] Payload) : this(Payload, []) { }
}
