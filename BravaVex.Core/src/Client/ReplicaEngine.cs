using System.Diagnostics;
using BravaVex.Core.Protocol;

namespace BravaVex.Core.Client;

/// <summary>
/// The reconciliation logic at the heart of <see cref="SyncClient"/> — pulled out into its own
/// class because it is pure book-keeping that never blocks on a socket or touches the UI, which
/// makes it the part that can be exercised exhaustively without either.
/// </summary>
/// <remarks>
/// Three rules dominate:
///
/// <para>
/// <b>The server's ordering does not imply any reordering is needed locally.</b> Changes are
/// applied in the order the server stamped them, and logical references are resolved by looking
/// things up at apply time rather than being tied to apply order.
/// </para>
///
/// <para>
/// <b>A change this client proposed and the authoritative changes that echo it back must not both
/// be applied.</b> It is one comparison, <c>AuthorId == ClientId</c>, plus a small table of what
/// this client still has in flight. An echo with a matching operation id retires the pending entry;
/// an echo of this client's own change is never applied. While a proposal is pending, other
/// clients' changes to the same record are skipped.
/// </para>
///
/// <para>
/// <b>Everything a connection owns is discarded when it drops.</b> A new connection is a new joiner
/// and fetches a new snapshot. See <see cref="OnConnectionLost"/>.
/// </para>
/// </remarks>
internal sealed class ReplicaEngine
{
    /// <summary>
    /// The most content one proposal may carry before it is split into another message.
    /// </summary>
    private const int ProposalPartBytes = 4 * 1024 * 1024;

    private readonly IDocumentAdapter _doc;
    private readonly Guid _clientId;
    private readonly JoinMode _firstMode;
    private readonly Action<Message> _send;
    private readonly Action<string> _reportError;

    /// <summary>The highest operation id handed out; a proposal's is this plus one.</summary>
    private long _lastOpId;

    /// <summary>
    /// Operation id placed on a record because <b>this</b> client proposed it and has not heard it
    /// echoed back yet. While a record is present here, authoritative changes to it from other
    /// clients are skipped.
    /// </summary>
    private readonly Dictionary<RecordKey, long> _pending = new();

    /// <summary>
    /// Each record's <b>committed</b> state — the last thing this client is known to agree with the
    /// server about. It is the baseline that every outgoing proposal is compared against, and write
    /// amplification is judged relative to it. It is seeded at join from the
    /// snapshot and updated from every change applied, and holds any link references so an unchanged
    /// record whose links moved still counts as changed.
    /// </summary>
    private readonly Dictionary<RecordKey, Shadow> _shadow = new();

    private readonly HashSet<RecordKey> _dirty = new();

    /// <summary>Changes the document couldn't take yet (<see cref="ApplyResult.DeferredRetry"/>), applied again on a later tick.</summary>
    private readonly Dictionary<RecordKey, Change> _deferred = new();

    /// <summary>True once this client has been admitted as a working editor.</summary>
    private bool _live;

    /// <summary>
    /// True once this client has gone live at least once; every later join reconciles against the
    /// snapshot instead of starting a fresh session.
    /// </summary>
    private bool _joinedOnce;

    /// <summary>True while this client has opened an editing batch on the document.</summary>
    private bool _applying;

    /// <summary>
    /// The snapshot parts received since the welcome, in order; null when no snapshot is being
    /// collected.
    /// </summary>
    private List<Change>? _incomingSnapshot;

    /// <summary>
    /// The join in progress, if any.
    /// </summary>
    private SnapshotJob? _job;

    /// <summary>The state of a join — turning the received record set into the local document.</summary>
    private sealed class SnapshotJob
    {
        public const int ApplyRecords = 0;
        public const int DeleteExtras = 1;

        public SnapshotJob(List<Change> records)
        {
            Records = records;
            Keys = new HashSet<RecordKey>(records.Select(r => r.Key));
        }

        public List<Change> Records { get; }
        public HashSet<RecordKey> Keys { get; }
        public int Stage { get; set; }
        public int Index { get; set; }
        public int Done { get; set; }
        public List<RecordKey>? Extras { get; set; }
        /// <summary>
        /// Max(1, …) avoids dividing by zero for an empty job. Extras are counted only once they
        /// have been listed, so progress can fall back a little when the delete stage begins.
        /// </summary>
        public double Progress => Math.Min(1.0, (double)Done / Math.Max(1, Records.Count + (Extras?.Count ?? 0)));
    }

    public ReplicaEngine(IDocumentAdapter doc, Guid clientId, JoinMode firstMode,
        Action<Message> send, Action<string> reportError)
    {
        _doc = doc;
        _clientId = clientId;
        _firstMode = firstMode;
        _send = send;
        _reportError = reportError;
    }

    public bool IsLive => _live;

    /// <summary>True while a join is underway.</summary>
    public bool HasJob => _job is not null;

    public int PendingCount => _pending.Count;
    public int DirtyCount => _dirty.Count;
    public double JoinProgress => _job?.Progress ?? (_live ? 1.0 : 0.0);

    /// <summary>
    /// Remembers that the local model has moved away from its committed state and must be compared
    /// on the next <see cref="Flush"/>.
    /// </summary>
    public void MarkDirty(RecordKey key) => _dirty.Add(key);

    /// <summary>
    /// Drops everything the dead connection owned — its queued snapshot and its join. Proposals
    /// still pending are marked dirty again so that they are proposed anew.
    /// </summary>
    public void OnConnectionLost()
    {
        // The committed shadow survives a dropped connection; the next snapshot replaces it.
        _live = false;
        _incomingSnapshot = null;
        _job = null;
        // A proposal that was never echoed may or may not have reached the server, so it is diffed
        // again rather than assumed.
        _dirty.UnionWith(_pending.Keys);
        _pending.Clear();
    }

    public void OnWelcome()
    {
        _live = false;
        _job = null;
        // An empty list, rather than null, is what lets OnSnapshotPart accept parts. Parts that
        // arrive before a welcome are ignored.
        _incomingSnapshot = [];
    }

    /// <summary>
    /// Collects one part of the snapshot. Once the last part has arrived, either goes live at once
    /// or starts a join. Returns a message when the join cannot go ahead, otherwise null.
    /// </summary>
    public string? OnSnapshotPart(SnapshotMessage part)
    {
        // Parts with no welcome before them are dropped here.
        if (_incomingSnapshot is null) return null;
        _incomingSnapshot.AddRange(part.Records);
        if (!part.IsLast) return null;

        var snapshot = _incomingSnapshot;
        _incomingSnapshot = null;

        // The joiner's state is the server's state, so there is no operation of this client's
        // left to retire.
        _pending.Clear();
        // The shadow is rebuilt only from the new snapshot, so flushes run before the join ends
        // would compare against an empty baseline; this is why Flush waits for the session to go
        // live.
        _shadow.Clear();

        if (!_joinedOnce)
        {
            // Only the first join can start fresh. After that the client always reconciles through
            // a job, even when the snapshot is empty.
            if (_firstMode == JoinMode.Seed || snapshot.Count == 0)
            {
                // A fresh join never overwrites another editor's model. The collected snapshot is
                // already dropped at this point, so a retry needs a new welcome.
                if (snapshot.Count > 0)
                    return "Someone else has already put a model into this session. Join it again to open their model.";

                // A brand-new session: every record this document has is proposed and the server
                // takes each one of them as content it did not have.
                foreach (var key in EnumerateSafely()) _dirty.Add(key);
                GoLive();
                return null;
            }
        }

        // Dirty records are kept through the join so that the editor's changes survive the
        // snapshot.
        _job = new SnapshotJob(snapshot);
        return null;
    }

    /// <summary>Steps the join, stopping when the frame's budget is spent.</summary>
    /// <returns>False while more remains, true once the session is live.</returns>
    public bool StepJob(Stopwatch clock, TimeSpan budget)
    {
        // This may only be called while HasJob is true; otherwise the dereference fails.
        var job = _job!;
        // The batch stays open after the job ends; the caller closes it with EndApplying.
        BeginApplying();

        // Each pass advances one step before the clock is checked, so every call makes some
        // progress however small the budget.
        do
        {
            if (!StepOnce(job))
            {
                _job = null;
                GoLive();
                return true;
            }
        }
        while (clock.Elapsed < budget);

        return false;
    }

    private bool StepOnce(SnapshotJob job)
    {
        switch (job.Stage)
        {
            case SnapshotJob.ApplyRecords:
            {
                if (job.Index < job.Records.Count)
                {
                    var change = job.Records[job.Index++];
                    // The shadow always takes the snapshot content, even for a dirty record, so
                    // the next flush judges that local edit against the server's version.
                    _shadow[change.Key] = Shadow.Of(change);

                    // A record the editor has already changed since this client dialled in is not
                    // overwritten: its next flush proposes its own content and wins.
                    // A record it has not touched is then re-read and compared, so one that already
                    // matches the snapshot costs no write.
                    if (!_dirty.Contains(change.Key))
                    {
                        var local = ReadSafely(change.Key, out _);
                        if (local is null || !SameContent(local, change)) Apply(change);
                    }
                    job.Done++;
                    return true;
                }
                // The extras are reversed from the document's enumeration order, so they are
                // deleted in the opposite order to how the document lists them.
                job.Extras = EnumerateSafely()
                    .Where(k => !job.Keys.Contains(k))
                    .Reverse()
                    .ToList();
                // Moving to the next stage counts as a step, which keeps StepJob in its loop
                // rather than ending the join.
                job.Stage = SnapshotJob.DeleteExtras;
                job.Index = 0;
                return true;
            }

            case SnapshotJob.DeleteExtras:
            {
                if (job.Index < job.Extras!.Count)
                {
                    var key = job.Extras[job.Index++];
                    // Same rule again: a local record the server does not have is something this
                    // editor has created, and it is proposed on the next flush rather than removed
                    // out from under the editor's hand.
                    if (!_dirty.Contains(key)) Apply(Change.Tombstone(key));
                    job.Done++;
                    return true;
                }
                // The job ends only after both stages, with Done equal to records plus extras, so
                // Progress reaches 1.
                return false;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Diffs everything changed since the last committed state and proposes the difference —
    /// altered records and tombstones for missing ones — as one batch, parts order aside. Runs on
    /// each timer tick and at the start of every save (whose own follow-up tick then promotes
    /// whatever was just accepted).
    /// </summary>
    /// <returns>
    /// True when nothing is left unreconciled — the caller's signal to promote a save. False either
    /// because time ran out (<paramref name="clock"/> against <paramref name="budget"/>, which is
    /// checked once per batch) with changes remaining, or because the session is not live (a join
    /// in progress): nothing this editor changed in that window can be proposed into a snapshot
    /// that has not arrived.
    /// </returns>
    public bool Flush(Stopwatch clock, TimeSpan budget)
    {
        // Outside a live session nothing is proposed, so this is true only when nothing is dirty
        // and false otherwise; dirty records stay queued for the first flush after going live.
        if (!_live) return _dirty.Count == 0;
        if (_dirty.Count == 0) return true;

        // Steps parent-first. Changed records are sent dependencies-first and deleted records
        // dependents-first, with every batch individually applicable; the two groups are separate
        // because, within one batch, the server applies them in the order sent and one record's
        // stored links must not still point at something deleted in that same batch.
        var upserts = new List<Change>();
        var removals = new List<Change>();
        foreach (var key in _dirty.OrderBy(k => k.Kind).ToList())
        {
            // The budget is tested only once something has been collected, so each call proposes
            // at least one record even when the clock has already run past the budget.
            if (clock.Elapsed > budget && upserts.Count + removals.Count > 0) break;
            // A key is removed from the dirty set only as it is processed, so keys left behind by
            // the budget break stay queued for the next flush.
            _dirty.Remove(key);

            var local = ReadSafely(key, out var unreadable);
            // A record that couldn't be read is no deletion: nothing is proposed for it.
            if (unreadable) continue;
            var committed = _shadow.GetValueOrDefault(key);
            // A default shadow (a record never seen) has null refs, so it counts as undefined, the
            // same as a tombstone.
            var committedDefined = committed.Refs is not null && !committed.Deleted;

            if (local is null)
            {
                // A removal is proposed only for a record the server is known to hold; a record
                // that never existed there is just forgotten. The committed refs travel along so
                // the dependents-first ordering can see them.
                if (committedDefined) removals.Add(Change.Tombstone(key) with { Refs = committed.Refs });
                _shadow[key] = Shadow.Gone;
                continue;
            }

            var hash = ContentHash.Of(local.Payload, local.Refs);
            // The hash covers the refs as well as the payload, so a record whose links alone moved
            // still goes out as an upsert.
            if (committedDefined && committed.Hash == hash) continue;

            upserts.Add(new Change { Key = key, Payload = local.Payload, Refs = local.Refs });
            _shadow[key] = new Shadow(false, hash, local.Refs);
        }

        if (upserts.Count + removals.Count > 0)
        {
            var batch = Ordering.RefsFirst(upserts, c => c.Key, c => c.Refs);
            // Removals are ordered using their refs and then sent with empty refs, so a tombstone
            // never carries a link to another record.
            batch.AddRange(Ordering.DependentsFirst(removals, c => c.Key, c => c.Refs)
                .Select(c => c with { Refs = [] }));

            var part = new List<Change>();
            long size = 0;
            foreach (var change in batch)
            {
                // Ids increase across the whole batch in sending order. A later proposal for the
                // same record replaces the pending id, so only the newest echo or rejection
                // retires it.
                var numbered = change with { ClientOpId = ++_lastOpId };
                _pending[numbered.Key] = numbered.ClientOpId;
                part.Add(numbered);
                // The extra 64 per change allows for per-change overhead. The part is sent once it
                // reaches the limit, so a part can go past 4 MiB by up to one change; a single
                // change bigger than the limit still goes out alone.
                size += numbered.Payload.Length + 64;

                if (size >= ProposalPartBytes)
                {
                    _send(new ProposeMessage(part));
                    part = [];
                    size = 0;
                }
            }
            if (part.Count > 0) _send(new ProposeMessage(part));
        }

        // Only the budget break can leave dirty keys, so false here means time ran out.
        return _dirty.Count == 0;
    }

    /// <summary>
    /// Applies a batch of authoritative changes and tallies who made them, for the attribution
    /// note on save. Changes from this client are retired against the pending table instead, and
    /// changes from others to a record this client still has pending are skipped.
    /// </summary>
    public void OnChanges(ChangesMessage message, ChangeTally tally)
    {
        foreach (var change in message.Changes)
        {
            if (change.AuthorId == _clientId)
            {
                // Its own change coming back. A pending operation with the same number is simply
                // retired; either way nothing is applied, because the record's local content is
                // already what it says.
                if (_pending.TryGetValue(change.Key, out var opId) && opId == change.ClientOpId) _pending.Remove(change.Key);
                continue;
            }

            // A change from another client to a record this client still has pending is dropped
            // without touching the shadow. The local proposal is expected to settle the record,
            // through its echo or a rejection.
            if (_pending.ContainsKey(change.Key)) continue;

            // Whether the record existed before decides whether this counts as a creation or an
            // update. The committed state is then advanced to the change exactly as the server now
            // sees it, so the record is quiet on the next flush rather than proposed straight back.
            var wasDefined = _shadow.TryGetValue(change.Key, out var baseline)
                             && baseline.Refs is not null && !baseline.Deleted;
            Apply(change);
            _shadow[change.Key] = Shadow.Of(change);
            tally.Count(change.AuthorId, change.Key.Kind, wasDefined, change.Deleted);
        }
    }

    /// <summary>
    /// A proposal was refused and the server's current version is what it is. The record is whatever
    /// the server says it is now, and that becomes the committed state.
    /// </summary>
    public bool OnRejected(RejectedMessage message)
    {
        // Only a rejection of the operation this client still has pending for the record counts.
        if (!_pending.TryGetValue(message.Key, out var opId) || opId != message.ClientOpId) return false;
        // The rejected operation is retired before the server's version is applied. If the
        // document keeps its local content, Apply marks it dirty again.
        _pending.Remove(message.Key);

        // A null current version means the server holds no such record, so it is applied as a
        // deletion.
        var current = message.Current ?? Change.Tombstone(message.Key);
        Apply(current);
        _shadow[message.Key] = Shadow.Of(current);
        return true;
    }

    /// <summary>Ends the editing batch — once everything received back-to-back has been applied, so listeners that react to applied changes run over the whole remote batch rather than once per record.</summary>
    public void EndApplying()
    {
        if (!_applying) return;
        _applying = false;
        // The flag is cleared before EndApply is called, so a failing EndApply is reported once
        // and never retried.
        try { _doc.EndApply(); }
        catch (Exception ex) { _reportError("Finishing an update failed: " + ex.Message); }
    }

    private void GoLive()
    {
        _live = true;
        _joinedOnce = true;
    }

    /// <summary>Opens the editing batch around an incoming change, so everything received back to back is applied together.</summary>
    private void BeginApplying()
    {
        if (_applying) return;
        _applying = true;
        _doc.BeginApply();
    }

    private void Apply(Change change)
    {
        BeginApplying();
        ApplyResult result;
        try { result = _doc.Apply(change); }
        catch (Exception ex)
        {
            _reportError($"Couldn't apply {change.Key}: {ex.Message}");
            // A failed apply leaves the record untouched by this call. Callers still go on to
            // update the shadow to the incoming change, so the record is marked dirty, as a kept
            // local one is, and the next flush proposes the local content.
            _dirty.Add(change.Key);
            return;
        }

        // The document kept its own content over the incoming change, so the record is marked
        // dirty and the next flush proposes the local content.
        if (result == ApplyResult.KeptLocal) _dirty.Add(change.Key);
        // A newer change for the key replaces a deferred one; a deferred one waits for the next tick.
        if (result == ApplyResult.DeferredRetry) _deferred[change.Key] = change;
        else _deferred.Remove(change.Key);
    }

    /// <summary>Applies again, once, each change the document deferred on an earlier tick.</summary>
    public void RetryDeferred()
    {
        foreach (var change in _deferred.Values.ToList()) Apply(change);
    }

    private LocalRecord? ReadSafely(RecordKey key, out bool failed)
    {
        failed = false;
        try { return _doc.Read(key); }
        catch (Exception ex) { _reportError($"Couldn't read {key}: {ex.Message}"); failed = true; return null; }
    }

    private IReadOnlyList<RecordKey> EnumerateSafely()
    {
        try { return _doc.EnumerateKeys(); }
        catch (Exception ex) { _reportError("Couldn't list the document's contents: " + ex.Message); return []; }
    }

    private static bool SameContent(LocalRecord local, Change change) =>
        local.Payload.AsSpan().SequenceEqual(change.Payload) &&
        local.Refs.AsSpan().SequenceEqual(change.Refs);

    /// <summary>
    /// A record's <b>committed</b> state — the last thing this client is known to agree with the
    /// server about. It is what a flush compares the local model against (and so what makes
    /// write amplification measurable), and what link references are tested against, since
    /// references live on the record and an unchanged record whose links moved is still a change.
    /// </summary>
    private readonly record struct Shadow(bool Deleted, ContentHash Hash, RecordKey[] Refs)
    {
        /// <summary>What a tombstone leaves behind.</summary>
        public static readonly Shadow Gone = new(true, default, []);

        public static Shadow Of(Change change) => change.Deleted
            ? Gone
            : new Shadow(false, ContentHash.Of(change.Payload, change.Refs), change.Refs);
    }
}

/// <summary>Who made the changes applied since the note was last taken — the attribution line a save leaves in the destination model.</summary>
public sealed class ChangeTally
{
    /// <summary>
    /// Each array holds three counts indexed as created, updated, deleted, in the same order
    /// Entries reads them out.
    /// </summary>
    private readonly Dictionary<(Guid Author, RecordKind Kind), int[]> _counts = new(); // created, updated, deleted

    public bool IsEmpty => _counts.Count == 0;

    /// <summary>Counts one applied change as a creation, an update or a deletion.</summary>
    public void Count(Guid author, RecordKind kind, bool wasDefined, bool deleted)
    {
        if (!_counts.TryGetValue((author, kind), out var counts)) _counts[(author, kind)] = counts = new int[3];
        counts[deleted ? 2 : wasDefined ? 1 : 0]++;
    }

    /// <summary>
    /// Entries are sorted by author and then by kind, so the attribution text is stable whatever
    /// order the changes arrived in.
    /// </summary>
    public IEnumerable<(Guid Author, RecordKind Kind, int Created, int Updated, int Deleted)> Entries =>
        _counts.OrderBy(kv => kv.Key.Author).ThenBy(kv => kv.Key.Kind)
               .Select(kv => (kv.Key.Author, kv.Key.Kind, kv.Value[0], kv.Value[1], kv.Value[2]));
}

/// <summary>A digest of a record's payload and references: equal content, equal hash.</summary>
public readonly record struct ContentHash(ulong High, ulong Low)
{
    public static ContentHash Of(byte[] payload, RecordKey[] refs)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(payload.Length));
        hash.AppendData(payload);
        Span<byte> key = stackalloc byte[17];
        foreach (var reference in refs)
        {
            key[0] = (byte)reference.Kind;
            reference.Id.TryWriteBytes(key[1..]);
            hash.AppendData(key);
        }
        Span<byte> digest = stackalloc byte[32];
        hash.GetHashAndReset(digest);
        return new ContentHash(BitConverter.ToUInt64(digest), BitConverter.ToUInt64(digest[8..]));
    }
}
