/*
 * Each test wraps an in-memory document in a ReplicaEngine that sends its outgoing messages into
 * _sent and its errors into _errors. The test then plays the server by calling OnWelcome,
 * OnSnapshotPart, OnChanges and OnRejected directly. Join and Flush keep the order the engine
 * needs: welcome, then a final snapshot, then StepJob until the join job ends, and only then
 * proposals. xUnit builds a new instance per test, so these fields start empty each time.
 */
using System.Diagnostics;
using BravaVex.Core.Client;
using BravaVex.Core.Protocol;

namespace BravaVex.Core.Tests;

/// <summary>The client's reconciliation rules, with the messages fed by hand.</summary>
public class ReplicaEngineTests
{
    readonly Guid _me = Guid.NewGuid(), _other = Guid.NewGuid();
    readonly MemoryDocument _doc = new();
    readonly List<Message> _sent = [];
    readonly List<string> _errors = [];

    /// <summary>
    /// OnSnapshotPart returns null when the snapshot is accepted. The loop stops once StepJob
    /// reports the job finished within its one-second slice, or once no job remains.
    /// </summary>
    ReplicaEngine Join(JoinMode mode, params Change[] snapshot)
    {
        var engine = new ReplicaEngine(_doc, _me, mode, _sent.Add, _errors.Add);
        engine.OnWelcome();
        Assert.Null(engine.OnSnapshotPart(new SnapshotMessage(1, true, snapshot)));
        while (engine.HasJob && !engine.StepJob(Stopwatch.StartNew(), TimeSpan.FromSeconds(1))) { }
        Assert.True(engine.IsLive);
        return engine;
    }

    List<Change> Flush(ReplicaEngine engine)
    {
        _sent.Clear();
        Assert.True(engine.Flush(Stopwatch.StartNew(), TimeSpan.FromSeconds(1)));
        return _sent.OfType<ProposeMessage>().SelectMany(p => p.Changes).ToList();
    }

    /// <summary>
    /// A change from another peer with Seq and ClientOpId left at their defaults, its payload the
    /// UTF-8 text.
    /// </summary>
    static Change Remote(RecordKey key, string text, Guid author) => new() { Key = key, Payload = Wire.Utf8.GetBytes(text), AuthorId = author };

    [Fact]
    public void SeedProposesTheModelRefsFirstAndRefusesAFullSession()
    {
        var layer = _doc.Put(RecordKind.Layer, "Walls");
        var point = _doc.Put(RecordKind.Object, "point", layer);
        var block = _doc.Put(RecordKind.BlockDefinition, "block", point);
        var engine = Join(JoinMode.Seed);
        var proposed = Flush(engine);
        Assert.Equal(3, proposed.Count);
        // block refers to point, so refs-first order must put point ahead of block. The second
        // Flush proposes nothing because nothing was marked since the first.
        Assert.True(proposed.IndexOf(proposed.Single(c => c.Key == point)) < proposed.IndexOf(proposed.Single(c => c.Key == block)));
        Assert.Empty(Flush(engine));

        var late = new ReplicaEngine(new MemoryDocument(), _me, JoinMode.Seed, _sent.Add, _errors.Add);
        late.OnWelcome();
        // Seeding into a session whose snapshot already holds a record is refused: OnSnapshotPart
        // returns a non-null result and the engine never goes live.
        Assert.NotNull(late.OnSnapshotPart(new SnapshotMessage(1, true, [Remote(layer, "Walls", _other)])));
        Assert.False(late.IsLive);
    }

    [Fact]
    public void RefsFirstKeepsTheLastChangeOfAKey()
    {
        var point = new RecordKey(RecordKind.Object, Guid.NewGuid());
        // Two changes to one key collapse to the later one, so only "new" remains.
        Assert.Equal(["new"], Ordering.RefsFirst([Remote(point, "old", _other), Remote(point, "new", _other)], c => c.Key, c => c.Refs)
            .Select(c => Wire.Utf8.GetString(c.Payload)));
    }

    [Fact]
    public void AdoptTakesTheSessionModelButKeepsEditsMadeWhileJoining()
    {
        var mine = _doc.Put(RecordKind.Object, "old local");
        var edited = _doc.Put(RecordKind.Object, "edited while joining");
        var theirs = new RecordKey(RecordKind.Layer, Guid.NewGuid());
        var engine = new ReplicaEngine(_doc, _me, JoinMode.Adopt, _sent.Add, _errors.Add);
        // Marked before OnWelcome, so this edit falls inside the join. Adopting drops mine, which
        // the snapshot lacks, but keeps edited and proposes it afterwards.
        engine.MarkDirty(edited);
        engine.OnWelcome();
        engine.OnSnapshotPart(new SnapshotMessage(1, true, [Remote(theirs, "Walls", _other)]));
        while (!engine.StepJob(Stopwatch.StartNew(), TimeSpan.FromSeconds(1))) { }

        Assert.Equal("Walls", _doc.Text(theirs));
        Assert.False(_doc.Records.ContainsKey(mine));
        Assert.Equal([edited], Flush(engine).Select(c => c.Key));
    }

    [Fact]
    public void OwnEchoIsNotAppliedAndOthersWaitWhileAProposalIsPending()
    {
        var point = _doc.Put(RecordKind.Object, "mine");
        var engine = Join(JoinMode.Seed);
        var proposal = Flush(engine).Single();
        _doc.Applies = 0;

        // point's proposal is still pending, so another peer's change to it is held back: nothing
        // is applied and the local text is unchanged.
        engine.OnChanges(new ChangesMessage([Remote(point, "theirs", _other)]), new ChangeTally());
        Assert.Equal((0, "mine"), (_doc.Applies, _doc.Text(point)));

        var tally = new ChangeTally();
        // The echo carries the proposal's ClientOpId with our own author id. It clears the pending
        // entry without applying anything.
        engine.OnChanges(new ChangesMessage([proposal with { AuthorId = _me, Seq = 2 }]), tally);
        Assert.Equal(0, engine.PendingCount);
        Assert.Equal(0, _doc.Applies);

        engine.OnChanges(new ChangesMessage([Remote(point, "theirs", _other), Remote(new(RecordKind.Layer, Guid.NewGuid()), "new", _other),
            Change.Tombstone(new(RecordKind.Layer, Guid.NewGuid())) with { AuthorId = _other }]), tally);
        Assert.Equal("theirs", _doc.Text(point));
        Assert.Empty(Flush(engine));
        // Entries count changes per author and kind. The layers got one new record and one
        // deletion (1, 0, 1), and the existing point got one update (0, 1, 0).
        Assert.Equal([(_other, RecordKind.Layer, 1, 0, 1), (_other, RecordKind.Object, 0, 1, 0)], tally.Entries);
    }

    [Fact]
    public void ARejectionPutsBackTheServersVersion()
    {
        var point = _doc.Put(RecordKind.Object, "agreed");
        var engine = Join(JoinMode.Seed);
        Flush(engine);
        // Our own echo with ClientOpId 1 confirms the first proposal, so point is no longer
        // pending before the next local edit.
        engine.OnChanges(new ChangesMessage([Remote(point, "agreed", _me) with { ClientOpId = 1 }]), new ChangeTally());

        _doc.Records[point] = new LocalRecord(Wire.Utf8.GetBytes("refused"));
        engine.MarkDirty(point);
        var proposal = Flush(engine).Single();
        // A rejection naming an older ClientOpId than the outstanding proposal is ignored and
        // returns false. The matching one returns true and writes Current back into the document.
        Assert.False(engine.OnRejected(new RejectedMessage(proposal.ClientOpId - 1, point, RejectReason.InUse, "Ann", null)));
        Assert.True(engine.OnRejected(new RejectedMessage(proposal.ClientOpId, point, RejectReason.InUse, "Ann", Remote(point, "agreed", _other))));
        Assert.Equal("agreed", _doc.Text(point));
        Assert.Empty(Flush(engine));
    }

    [Fact]
    public void AReadOrApplyThatThrowsLosesNoRecord()
    {
        RecordKey a = new(RecordKind.Object, Guid.NewGuid()), b = new(RecordKind.Object, Guid.NewGuid());
        var engine = Join(JoinMode.Adopt, Remote(a, "a", _other), Remote(b, "b", _other));
        // A record that can't be read is not proposed as deleted.
        _doc.Unreadable = a;
        engine.MarkDirty(a);
        Assert.Empty(Flush(engine));
        _doc.Unreadable = null;

        // A change the document throws on leaves the record as it stands here, to be proposed again.
        _doc.Answer = _ => throw new IOException("busy");
        engine.OnChanges(new ChangesMessage([Remote(b, "theirs", _other)]), new ChangeTally());
        _doc.Answer = null;
        Assert.Equal(["b"], Flush(engine).Select(c => Wire.Utf8.GetString(c.Payload)));
    }

    [Fact]
    public void ADeferredChangeIsAppliedAgainUntilItGoesThroughOrIsReplaced()
    {
        RecordKey a = new(RecordKind.Layer, Guid.NewGuid()), b = new(RecordKind.Layer, Guid.NewGuid());
        var engine = Join(JoinMode.Adopt, Remote(a, "a", _other), Remote(b, "b", _other));
        var refusals = 0;
        // refusals only counts deletions, because && skips the increment for upserts. The first
        // two deletions are deferred and any later one applies.
        _doc.Answer = c => c.Deleted && refusals++ < 2 ? ApplyResult.DeferredRetry : ApplyResult.Applied;

        engine.OnChanges(new ChangesMessage([Change.Tombstone(a) with { AuthorId = _other }, Change.Tombstone(b) with { AuthorId = _other }]), new ChangeTally());
        Assert.True(_doc.Records.ContainsKey(a) && _doc.Records.ContainsKey(b));
        // Both tombstones were deferred (refusals is now 2), and this upsert of b replaces b's
        // deferred deletion.
        engine.OnChanges(new ChangesMessage([Remote(b, "b again", _other)]), new ChangeTally());
        // Only a's deletion is retried, and with refusals at 2 it is applied. b keeps its
        // replacement text.
        engine.RetryDeferred();
        Assert.False(_doc.Records.ContainsKey(a));
        Assert.Equal("b again", _doc.Text(b));
        _doc.Applies = 0;
        engine.RetryDeferred();
        // The deferred list is now empty, so a further retry applies nothing.
        Assert.Equal(0, _doc.Applies);
    }
}
