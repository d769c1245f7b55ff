/*
 * Each test starts a session server and connects RawPeer clients. These send protocol messages as
 * they are and wait with Next<T> for the next message of a given type, optionally matching a
 * predicate. The tests cover selection locks, refused deletes of records others depend on,
 * restoration of referred-to records, and the version gate.
 */
using BravaVex.Core.Protocol;
using static BravaVex.Core.Tests.Session;

namespace BravaVex.Core.Tests;

/// <summary>What the session server lets through, and what it refuses.</summary>
public class ServerRulesTests
{
    /// <summary>
    /// The payload byte and ClientOpId both equal op, so the server's copy shows which proposal it
    /// came from: Upsert(obj, 1) stores [1].
    /// </summary>
    static Change Upsert(RecordKey key, long op, params RecordKey[] refs) => new() { Key = key, Payload = [(byte)op], Refs = refs, ClientOpId = op };

    [Fact]
    public void ASelectedObjectIsRefusedToOthersButNotToItsHolder()
    {
        using var server = StartServer();
        using var ann = new RawPeer(server, "Ann");
        using var bob = new RawPeer(server, "Bob");
        var obj = new RecordKey(RecordKind.Object, Guid.NewGuid());
        // Bob waits to be welcomed so he is in the session before Ann's change is broadcast.
        bob.Next<WelcomeMessage>();
        ann.Propose(Upsert(obj, 1));
        bob.Next<ChangesMessage>();

        ann.Connection.Send(new PresenceMessage([obj.Id], null, "Moving"));
        // Bob waits until he sees Ann's one-item selection, so the lock is in place before he
        // proposes.
        bob.Next<PresenceUpdateMessage>(p => p.Selection?.Count == 1);
        bob.Propose(Upsert(obj, 2));
        var refusal = bob.Next<RejectedMessage>();
        // The refusal names the holder in Detail and carries the server's current copy, payload 1
        // from Ann's proposal.
        Assert.Equal((2L, RejectReason.InUse, "Ann", (byte)1), (refusal.ClientOpId, refusal.Reason, refusal.Detail, refusal.Current!.Payload[0]));

        // A layer with the same id is no object, and the holder may change its own.
        bob.Propose(Upsert(obj with { Kind = RecordKind.Layer }, 3));
        Assert.Equal(3, bob.Next<ChangesMessage>().Changes.Single().ClientOpId);
        ann.Propose(Upsert(obj, 4));
        // The predicate skips any earlier broadcast, such as Bob's layer change, to find Ann's
        // own.
        Assert.Equal(4, ann.Next<ChangesMessage>(c => c.Changes[0].ClientOpId == 4).Changes.Single().ClientOpId);
    }

    [Fact]
    public void ARecordOthersDependOnCantBeDeletedAndOneReferredToComesBack()
    {
        using var server = StartServer();
        using var peer = new RawPeer(server);
        var layer = new RecordKey(RecordKind.Layer, Guid.NewGuid());
        var point = new RecordKey(RecordKind.Object, Guid.NewGuid());
        peer.Propose(Upsert(layer, 1), Upsert(point, 2, layer));
        peer.Next<ChangesMessage>();

        peer.Propose(Change.Tombstone(layer) with { ClientOpId = 3 });
        var refusal = peer.Next<RejectedMessage>();
        // Detail is "1" here, where exactly one record, the point, refers to the layer.
        Assert.Equal((RejectReason.HasDependents, "1"), (refusal.Reason, refusal.Detail));

        // With the point deleted first in the same proposal, the layer's deletion is no longer
        // refused.
        peer.Propose(Change.Tombstone(point) with { ClientOpId = 4 }, Change.Tombstone(layer) with { ClientOpId = 5 });
        peer.Next<ChangesMessage>(c => c.Changes.Count == 2);
        Assert.Equal(0, server.RecordCount);

        var line = new RecordKey(RecordKind.Object, Guid.NewGuid());
        peer.Propose(Upsert(line, 6, layer));
        var changes = peer.Next<ChangesMessage>().Changes;
        Assert.Equal([layer, line], changes.Select(c => c.Key));
        // The server restores the deleted layer ahead of the new line that refers to it. The
        // restored layer is authored by Guid.Empty and keeps its last payload, 1.
        Assert.Equal((Guid.Empty, (byte)1), (changes[0].AuthorId, changes[0].Payload[0]));
        Assert.Equal(2, server.RecordCount);
    }

    [Fact]
    public void AnotherProtocolOrAppVersionIsTurnedAway()
    {
        using var server = StartServer(requiredAppVersion: "1.2.3.0");
        using var old = new RawPeer(server, protocol: 1, appVersion: "1.2.3.0");
        var bye = old.Next<ByeMessage>();
        Assert.True(bye.Final);
        Assert.Contains("protocol 2", bye.Reason);

        using var other = new RawPeer(server, appVersion: "1.0.0.0");
        bye = other.Next<ByeMessage>();
        Assert.True(bye.Final);
        Assert.Contains("BravaVex 1.2.3 and you have 1.0.0", bye.Reason);

        using var same = new RawPeer(server, appVersion: "1.2.3.0");
        same.Next<WelcomeMessage>();
        Assert.Equal(1, server.MemberCount);
    }
}
