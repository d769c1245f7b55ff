/*
 * Accepts TCP connections, wraps each in a Peer and sends its decoded messages to handlers that
 * run under one lock. Voice frames are the exception: they are relayed off the lock, using an
 * array snapshot of who is on the call. Proposed changes are checked against selection claims and
 * reverse references, committed with a rising sequence number, and broadcast in size-bounded
 * parts. A newcomer gets a welcome, an ordered snapshot, current presence, recent chat and the
 * call roster. A five-second timer drops stale connections and captures state, which is written
 * outside the lock to a temporary file that then replaces the state file.
 */
using System.Net;
using System.Net.Sockets;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using BravaVex.Core.Voice;

namespace BravaVex.Core.Server;

/// <summary>
/// The host's copy of a session: the authority over the ordered history of object
/// changes and over “who is working on what”. It is also a plain relay — it doesn't
/// look inside a change payload, only at its references — so a layer the
/// core doesn't know about still works.
///
/// Every public entry point that touches session state (the member list, the record
/// table, the save timer) holds one lock, which keeps the logic and its tests simple;
/// sending a message is <see cref="FramedConnection.Send"/>, which never blocks.
/// </summary>
public sealed class SessionServer : IDisposable
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes. Chunk closes a part once its estimated size reaches this,
    /// so one part can go over by the size of its last change.
    /// </summary>
    const int PartBytes = 4 << 20;
    /// <summary>
    /// HandlePresence keeps only the first this many ids of a selection; ids past it are neither
    /// claimed nor broadcast.
    /// </summary>
    const int MaxSelection = 200_000;
    /// <summary>
    /// 1 &lt;&lt; 30 bytes: Housekeeping drops any connection with more than this waiting to be
    /// sent.
    /// </summary>
    const long MaxQueuedBytes = 1 << 30;
    /// <summary>
    /// Written first in the state file and checked first by LoadState; a different value, or a
    /// different StateFormat, makes LoadState throw InvalidDataException.
    /// </summary>
    const string StateMagic = "FoRhinoSync session";
    const int StateFormat = 1;
    /// <summary>Longest accepted chat line; longer ones are cut rather than refused.</summary>
    public const int MaxChatChars = 2000;
    /// <summary>How many recent messages a late joiner is shown.</summary>
    public const int ChatHistory = 100;
    /// <summary>
    /// How much call audio one call connection may hold before new frames are left out
    /// rather than queued.
    /// </summary>
    public const long MaxVoiceQueuedBytes = 64 * 1024;

    /// <summary>
    /// Guards the member and peer collections, records, dependents, claims, chat, sequence and save
    /// flags; voice relaying reads only volatile fields and the _inCall snapshot.
    /// </summary>
    readonly object _gate = new();
    readonly SessionServerOptions _options;
    /// <summary>
    /// Every key ever committed, deleted ones included as archived markers; _liveCount counts the
    /// ones whose current version isn't deleted.
    /// </summary>
    readonly Dictionary<RecordKey, StoredRecord> _records = new();
    /// <summary>
    /// Reverse edges: for a target key, the live records whose Refs name it. Link and Unlink keep
    /// it, and a key is removed once its set empties, so an entry with Count &gt; 0 means something
    /// still refers to it.
    /// </summary>
    readonly Dictionary<RecordKey, HashSet<RecordKey>> _dependents = new();
    /// <summary>
    /// Object id to the client id of the member who claimed it by selecting it; the first selector
    /// keeps it until Release passes it on.
    /// </summary>
    readonly Dictionary<Guid, Guid> _claims = new();
    /// <summary>
    /// Peers that completed a hello, in join order; only these receive broadcasts.
    /// </summary>
    readonly List<Peer> _members = new();
    /// <summary>
    /// Every open connection: members, probes, call connections and ones that haven't said hello.
    /// Housekeeping scans this set.
    /// </summary>
    readonly HashSet<Peer> _peers = new();
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The last ChatHistory posted lines, oldest first, replayed to each newcomer.
    /// </summary>
    readonly Queue<ChatPostedMessage> _chat = new();
    // The people on a call, in join order, replaced wholesale when someone
    // joins or leaves — so it can be read without the session lock by the threads
    // that handle their voice.
    Peer[] _inCall = [];
    TcpListener? _listener;
    Timer? _housekeeping;
    /// <summary>
    /// The last sequence number handed out. Commit pre-increments it, so a fresh session's first
    /// change gets 1 and a restored one continues from the saved value.
    /// </summary>
    long _seq;
    int _liveCount;
    /// <summary>
    /// Set once, by Stop, under the lock; every handler and the timer check it before doing work.
    /// </summary>
    bool _stopped;
    /// <summary>
    /// Set by every Commit, cleared when Housekeeping captures a save, and set again by SaveState
    /// if writing fails.
    /// </summary>
    bool _unsaved;
    /// <summary>
    /// Starts at construction, so the first timed save waits at least SaveInterval.
    /// </summary>
    long _lastSave = Environment.TickCount64;

    public SessionServer(SessionServerOptions options)
    {
        _options = options;
        SessionName = options.SessionName;
    }

    /// <summary>
    /// A new id unless LoadState replaces it with the saved one, so a restored session keeps its
    /// identity across restarts.
    /// </summary>
    public Guid SessionId { get; private set; } = Guid.NewGuid();
    public string SessionName { get; }
    public int Port { get; private set; }
    public int MemberCount { get { lock (_gate) return _members.Count; } }
    public int RecordCount { get { lock (_gate) return _liveCount; } }

    /// <summary>What the session says about its own life: port chosen, sessions ended, a save failing.</summary>
    public event Action<string>? Log;

    /// <summary>What one member's problem is: a connection refused, dropped or that kept failing. A host event, not for clients.</summary>
    public event Action<string>? Warning;

    void Warn(string text)
    {
        // A warning that wasn't also said where the log reads it would be the one thing nobody can find again.
        Log?.Invoke(text);
        Warning?.Invoke(text);
    }

    public void Start()
    {
        // State is restored before listening, so the first hello already sees the records; a bad
        // file throws here and Start fails before any port is bound.
        if (_options.StatePath is not null && File.Exists(_options.StatePath))
            LoadState(_options.StatePath);

        SocketException? last = null;
        // Math.Max means a PortAttempts of zero or less still makes one attempt.
        var attempts = Math.Max(1, _options.PortAttempts);
        // With a fixed port this tries Port, Port + 1 and so on. For example, Port 5000 with 3
        // attempts tries 5000, 5001 and 5002 and stops at the first that binds; Port 0 asks the OS
        // for a free port on every attempt.
        for (var i = 0; i < attempts && _listener is null; i++)
        {
            var listener = new TcpListener(_options.BindAddress, _options.Port == 0 ? 0 : _options.Port + i);
            try
            {
                listener.Start();
                _listener = listener;
            }
            catch (SocketException ex)
            {
                last = ex;
            }
        }
        if (_listener is null)
            throw new InvalidOperationException(
                $"No free port between {_options.Port} and {_options.Port + attempts - 1}: {last?.Message}", last);

        // Reads back the port actually bound, which is the only way to learn it when 0 was
        // requested.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Not awaited: the loop runs on the thread pool until _stop is cancelled or the listener
        // stops.
        Task.Run(AcceptLoopAsync);
        // Fires first after 5 s and then every 5 s; Stop disposes it.
        _housekeeping = new Timer(_ => Housekeeping(), null, dueTime: 5_000, period: 5_000);
        Log?.Invoke($"Session \"{SessionName}\" is listening on port {Port}.");
    }

    public void Stop(string reason = "The host ended the session.")
    {
        SavedState? toSave = null;
        lock (_gate)
        {
            // Makes Stop idempotent, so Dispose after Stop does nothing.
            if (_stopped) return;
            _stopped = true;
            // Encoded once and sent to every open connection, not only members, so probes and call
            // connections also learn the session ended.
            var frame = MessageCodec.EncodeFrame(new ByeMessage(reason, Final: true));
            foreach (var peer in _peers)
            {
                peer.Connection.SendFrame(frame);
                peer.Connection.CloseAfterSending();
            }
            if (_options.StatePath is not null && _unsaved)
                toSave = CaptureState();
        }
        // Cancelling ends AcceptLoopAsync; stopping the listener makes any pending accept fail
        // with one of the exceptions the loop treats as the end.
        _stop.Cancel();
        try { _listener?.Stop(); } catch (SocketException) { }
        // A Housekeeping tick already running sees _stopped and returns without dropping or
        // saving.
        _housekeeping?.Dispose();
        if (toSave is not null) SaveState(toSave);
        Log?.Invoke($"Session \"{SessionName}\" stopped.");
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The live records in the order a new member must build them — dependencies before
    /// things that use them — copied under the lock, so the caller can write them out
    /// without holding it.
    /// </summary>
    public List<Change> CopyLiveRecords()
    {
        lock (_gate)
            return LiveRecordsInOrder();
    }

    // === Accepting peers ===

    async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            // Cancellation and disposal end the loop, and so does a socket error after Stop; any
            // other socket error is warned about and accepting continues.
            try { tcp = await _listener!.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                if (_stop.IsCancellationRequested) break;
                Warn("A connection attempt failed: " + ex.Message);
                continue;
            }

            var connection = new FramedConnection(tcp);
            var peer = new Peer(connection);
            lock (_gate)
            {
                // An accept that races with Stop is closed and ends the loop, so no peer is added
                // after the bye went out.
                if (_stopped) { connection.Close(); break; }
                _peers.Add(peer);
            }
            // Handlers are attached before Start so no message or close can arrive unobserved.
            connection.MessageReceived += (_, m) => OnMessage(peer, m);
            connection.Closed += (_, ex) => OnClosed(peer, ex);
            connection.Start();
        }
    }

    void OnMessage(Peer peer, Message message)
    {
        // Voice runs outside the session lock: relaying it to who's on the call is work
        // that wants to keep up with 50 frames a second, not queue up behind a chat
        // burst or a save. The call membership is a snapshot replaced on change, and
        // each connection sends only from its own reading thread.
        if (message is VoiceFrameMessage voiceFrame)
        {
            RelayVoice(peer, voiceFrame);
            return;
        }

        try
        {
            lock (_gate)
            {
                if (_stopped) return;
                switch (message)
                {
                    // The 2 is the same protocol number HandleHello insists on.
                    case ProbeMessage:
                        // A probe never becomes a member; whatever it sent, it gets the
                        // session's face and is closed.
                        peer.Connection.Send(new ProbeReplyMessage(
                            2, SessionId, SessionName, _liveCount, MemberList()));
                        peer.Connection.CloseAfterSending();
                        break;
                    case HelloMessage hello: HandleHello(peer, hello); break;
                    case PingMessage ping: peer.Connection.Send(new PongMessage(ping.Nonce)); break;
                    // Messages that need membership, from a peer that hasn't said hello, and
                    // message types not listed fall through the switch with no effect.
                    case ProposeMessage propose when peer.IsMember: HandlePropose(peer, propose); break;
                    case PresenceMessage presence when peer.IsMember: HandlePresence(peer, presence); break;
                    case ChatMessage chat when peer.IsMember: HandleChat(peer, chat); break;
                    case CallStateMessage state when peer.IsMember && !_options.IgnoreCalls: HandleCallState(peer, state); break;
                    // A call connection must be a fresh connection that isn't a member and isn't
                    // already carrying someone's voice, so one connection is never both.
                    case VoiceHelloMessage voice when !peer.IsMember && peer.VoiceOf is null && !_options.IgnoreCalls: HandleVoiceHello(peer, voice); break;
                }
            }
        }
        catch (Exception ex)
        {
            // The catch sits outside the lock, so the warning and the close run after the lock is
            // released; only the failing peer is closed.
            Warn($"Dropped {peer}: {message.GetType().Name} failed: {ex.Message}");
            peer.Connection.Close(ex);
        }
    }

    void OnClosed(Peer peer, Exception? error)
    {
        lock (_gate)
        {
            // Removing from _peers first stops Housekeeping from considering a closed connection
            // again.
            _peers.Remove(peer);
            // A call connection closing only takes the call connection; the member
            // is here and can open another with a fresh ticket.
            if (peer.VoiceOf is { } of && ReferenceEquals(of.Voice, peer.Connection))
                of.Voice = null;
            // Only members get a leave broadcast; a null error reads as leaving and anything else
            // as a disconnect with its message.
            if (_members.Contains(peer))
                RemoveMember(peer, error is null ? "left" : $"was disconnected ({error.Message})");
        }
    }

    /// <summary>
    /// The major.minor.build part of a version — the release, which is what decides
    /// whether two people run the same thing. A version that doesn't parse is shown
    /// as it is.
    /// </summary>
    static string ShortVersion(string version) =>
        System.Version.TryParse(version, out var parsed)
            ? parsed.Build < 0 ? parsed.ToString() : $"{parsed.Major}.{parsed.Minor}.{parsed.Build}"
            : version;

    void HandleHello(Peer peer, HelloMessage hello)
    {
        // A second hello on a member connection is ignored and doesn't re-send the snapshot.
        if (peer.IsMember) return; // a duplicate hello
        if (hello.ProtocolVersion != 2)
        {
            peer.Connection.Send(new ByeMessage(
                $"This session runs BravaVex protocol 2 and you have " +
                $"{hello.ProtocolVersion}: install the same BravaVex version as the host.",
                Final: true));
            peer.Connection.CloseAfterSending();
            return;
        }
        // A client of another release is turned away with a message that says which
        // release to install.
        var required = _options.RequiredAppVersion;
        // The full strings must match exactly with ordinal comparison; only the message shortens
        // them, so two versions can be refused while showing the same short form.
        if (required is not null && !string.Equals(hello.AppVersion, required, StringComparison.Ordinal))
        {
            var theirVersion = string.IsNullOrEmpty(hello.AppVersion) ? "an older one" : ShortVersion(hello.AppVersion);
            peer.Connection.Send(new ByeMessage(
                $"The host runs BravaVex {ShortVersion(required)} and you have {theirVersion}: install " +
                $"BravaVex {ShortVersion(required)}, quit and reopen Rhino, and join again.",
                Final: true));
            peer.Connection.CloseAfterSending();
            Warn($"{hello.UserName} ({hello.Machine}) wasn't let in: BravaVex {theirVersion}, the session needs {ShortVersion(required)}.");
            return;
        }

        // A reconnect: the peer rejoins under the id it had, and the old connection
        // under that id is dropped.
        var existing = _members.FirstOrDefault(m => m.Id == hello.ClientId);
        // The old peer is removed first, so its claims are released and others see it leave.
        // Closing it afterwards finds it gone from _members, so OnClosed sends no second leave.
        if (existing is not null)
        {
            RemoveMember(existing, "reconnected");
            existing.Connection.Close();
        }

        // Name and machine are trimmed and cut to 64 characters, and a blank one becomes the
        // fallback.
        var user = new UserInfo(hello.ClientId, Clean(hello.UserName, "Someone"), hello.Color, Clean(hello.Machine, "?"));
        peer.User = user;
        _members.Add(peer);

        // The roster goes out with the welcome; the snapshot follows, in parts.
        peer.Connection.Send(new WelcomeMessage(SessionId, SessionName, _seq, _liveCount, MemberList()));
        var chunks = Chunk(LiveRecordsInOrder()).ToList();
        // An empty session still sends one empty part flagged as the last, so the client always
        // gets an end to the snapshot.
        if (chunks.Count == 0) chunks.Add([]);
        for (var i = 0; i < chunks.Count; i++)
            peer.Connection.Send(new SnapshotMessage(_seq, i == chunks.Count - 1, chunks[i]));
        foreach (var member in _members)
        {
            if (member == peer) continue;
            // Only members with a selection, camera, activity or someone they follow get a
            // presence update; a default Following means nobody.
            if (member.Selection.Count > 0 || member.Camera is not null || member.Activity.Length > 0 || member.Following != default)
                peer.Connection.Send(new PresenceUpdateMessage(member.Id, member.Selection.ToArray(), member.Camera, member.Activity, member.Following));
        }
        // Recent chat first, so the newcomer sees what the session has been saying — flagged
        // as earlier, so nobody's "new" count waits on messages from when they weren't here.
        foreach (var past in _chat)
            peer.Connection.Send(past with { Earlier = true });
        // Who's on the call, at this member's own copy — without it the roster line would
        // say nobody is on a call until someone joins or leaves it.
        if (!_options.IgnoreCalls) peer.Connection.Send(CallList());
        // Everyone but the newcomer, who already has themselves in the welcome roster.
        Broadcast(new UserJoinedMessage(user), except: peer);
        Log?.Invoke($"{peer} joined from {peer.Connection.RemoteEndPoint}. {_members.Count} in the session.");
    }

    void HandlePropose(Peer from, ProposeMessage message)
    {
        // Proposals are handled in order, and each sees the commits of the ones before it.
        // Brought-back dependencies land in accepted ahead of the change that needed them.
        var accepted = new List<Change>();
        var rejected = new List<RejectedMessage>();
        foreach (var proposal in message.Changes)
        {
            // A refusal skips only that proposal; the rest of the message is still checked and
            // committed.
            var refusal = Check(from, proposal);
            if (refusal is not null) { rejected.Add(refusal); continue; }

            // Referencing a deleted record resurrects it. The history never loses a
            // record merely because something points at it, and a change is never
            // refused for naming a record — so the dependency is brought back first,
            // and recorded, so the session copy shows it again.
            if (!proposal.Deleted) BringBackRefs(proposal.Refs, accepted, 0);

            // The sender is given as author, and the committed version is the one broadcast.
            accepted.Add(Commit(proposal, from.Id));
        }

        // Broadcast to every member, the sender included, which is how the sender learns the
        // sequence number of its own change.
        foreach (var part in Chunk(accepted))
            Broadcast(new ChangesMessage(part));

        // A rejected patch extends things already in the project — pull the
        // base record in ahead of it, or the sender's client can't apply it.
        foreach (var refusal in Ordering.RefsFirst(rejected, r => r.Key,
                     r => r.Current?.Refs ?? []))
            from.Connection.Send(refusal);
    }

    /// <summary>
    /// Claims apply only to Object and PlugInData keys; another kind is never refused as in use,
    /// and an unclaimed key or one the proposer holds passes.
    /// </summary>
    RejectedMessage? Check(Peer from, Change proposal)
    {
        // An object someone else has selected is theirs until they let go of it.
        if (proposal.Key.Kind is RecordKind.Object or RecordKind.PlugInData)
            if (_claims.TryGetValue(proposal.Key.Id, out var owner) && owner != from.Id)
                return Refuse(proposal, RejectReason.InUse, NameOf(owner));

        // Deleting while something still refers to it: referenced records are retained
        // when the last referrer goes, so the backlog only ever grows while it waits.
        if (proposal.Deleted && _dependents.TryGetValue(proposal.Key, out var deps) && deps.Count > 0)
            return Refuse(proposal, RejectReason.HasDependents, deps.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return null;
    }

    /// <summary>
    /// Carries the session's current version of the key, or null when the key was never committed,
    /// so the client can go back to it.
    /// </summary>
    RejectedMessage Refuse(Change proposal, RejectReason reason, string detail) =>
        new(proposal.ClientOpId, proposal.Key, reason, detail, _records.TryGetValue(proposal.Key, out var r) ? r.Current : null);

    /// <summary>
    /// Commits a change to the authoritative history and returns the version the session
    /// got (with its sequence number and author). Also used to bring back a record a later
    /// change refers to.
    /// </summary>
    Change Commit(Change proposal, Guid author)
    {
        // Traces. A new live key gets ++_seq, is stored, linked, and raises _liveCount by one. An
        // update to a live key unlinks the old refs and links the new ones with no count change. A
        // delete of a live key unlinks, stores a marker and lowers the count; a delete of an
        // unknown key stores a marker and leaves the count alone.
        _records.TryGetValue(proposal.Key, out var state);
        var wasLive = state is not null && !state.Current.Deleted;
        // Old edges go before new ones are added, so a change that drops a reference frees its
        // target for deletion.
        if (wasLive) Unlink(proposal.Key, state!.Current.Refs);

        var committed = proposal with { Seq = ++_seq, AuthorId = author };
        Change effective;
        if (proposal.Deleted)
        {
            // Archived: the id keeps anchoring its referrers; the payload and the edges go.
            effective = committed with { Payload = [], Refs = [] };
            // A delete of a key never seen still leaves a marker, with EverLive false, which
            // BringBackRefs skips.
            if (state is null) _records[proposal.Key] = new StoredRecord { Current = effective };
            else state.Current = effective;
            if (wasLive) _liveCount--;
        }
        else
        {
            if (state is null) _records[proposal.Key] = state = new StoredRecord { Current = effective = committed };
            else state.Current = effective = committed;
            // The deleted branch never touches these, so they keep the last live version for a
            // later bring-back.
            state.LastLivePayload = effective.Payload;
            state.LastLiveRefs = effective.Refs;
            state.EverLive = true;
            Link(proposal.Key, effective.Refs);
            if (!wasLive) _liveCount++;
        }
        _unsaved = true;
        return effective;
    }

    /// <summary>Brings back archived ancestors of <paramref name="refs"/> (bottom-up), committing and recording any.</summary>
    void BringBackRefs(RecordKey[] refs, List<Change> output, int depth)
    {
        // Stops the recursion after 64 levels.
        if (depth > 64) return; // a reference cycle can't happen against a sane ancestry; refuse to recurse forever if one does
        foreach (var target in refs)
        {
            // Skips unknown keys, live ones, and markers for ids that never held a live version.
            if (!_records.TryGetValue(target, out var record) || !record.Current.Deleted || !record.EverLive) continue;

            // The ancestry it had when live comes back first.
            BringBackRefs(record.LastLiveRefs, output, depth + 1);

            // It may have been brought back as an ancestor already.
            if (!record.Current.Deleted) continue;

            var brought = new Change
            {
                Key = target,
                Payload = record.LastLivePayload,
                Refs = record.LastLiveRefs,
            };
            // Author Guid.Empty marks a change the session made itself; it gets its own sequence
            // number and is broadcast with the rest.
            output.Add(Commit(brought, Guid.Empty));
            Log?.Invoke($"Brought back {target}: a new change depends on it.");
        }
    }

    /// <summary>Records what a live record refers to, so it can't be deleted while that matters.</summary>
    void Link(RecordKey key, RecordKey[] refs)
    {
        foreach (var target in refs)
        {
            // A self-reference is skipped, so a record never counts as its own dependent and can
            // still be deleted.
            if (target == key) continue;
            if (!_dependents.TryGetValue(target, out var set)) _dependents[target] = set = [];
            set.Add(key);
        }
    }

    /// <summary>Removes a record's references, for when it stops being live.</summary>
    void Unlink(RecordKey key, RecordKey[] refs)
    {
        foreach (var target in refs)
        {
            if (!_dependents.TryGetValue(target, out var set)) continue;
            set.Remove(key);
            // Emptied sets are removed, so Check's lookup finds an entry only while something
            // refers to the key.
            if (set.Count == 0) _dependents.Remove(target);
        }
    }

    void HandlePresence(Peer from, PresenceMessage message)
    {
        // A null Selection leaves the claims and the stored selection untouched and broadcasts
        // null; an empty array releases everything held.
        Guid[]? selection = null;
        if (message.Selection is not null)
        {
            var next = new HashSet<Guid>(message.Selection.Take(MaxSelection));
            // Released before anything is claimed; Release may hand an object to another member
            // who also has it selected.
            foreach (var held in from.Selection)
                if (!next.Contains(held)) Release(held, from);
            // TryAdd leaves an object claimed by someone else with them; the sender still keeps it
            // in Selection, so Release can pass it on later.
            foreach (var id in next) _claims.TryAdd(id, from.Id);
            from.Selection = next;
            selection = [.. next];
        }
        // These are replaced on every presence message, even with null or empty values.
        from.Camera = message.Camera;
        from.Activity = message.Activity;
        from.Following = message.Following;
        // Camera and activity aren't part of the history — they're only broadcast.
        Broadcast(new PresenceUpdateMessage(from.Id, selection, from.Camera, from.Activity, from.Following), except: from);
    }

    /// <summary>
    /// A chat line: trimmed, capped, and kept so a late joiner reads the same
    /// conversation.
    /// </summary>
    void HandleChat(Peer from, ChatMessage message)
    {
        // CRLF becomes LF before trimming and capping, so each line break counts once. A line of
        // only whitespace is dropped, and one of 2,500 characters keeps its first 2,000.
        var text = message.Text.Replace("\r\n", "\n").Trim();
        if (text.Length == 0) return;
        if (text.Length > MaxChatChars) text = text[..MaxChatChars];
        // Stamped with the server's UTC clock, not the sender's.
        var posted = new ChatPostedMessage(from.Id, from.User!.Name, from.User.Color, DateTime.UtcNow,
            text, Earlier: false);
        _chat.Enqueue(posted);
        while (_chat.Count > ChatHistory) _chat.Dequeue();
        // Sent to every member, including the author.
        Broadcast(posted);
    }

    /// <summary>
    /// A member joins or leaves the call. Joining generates a ticket — a capability
    /// only this session handed out — and sends it back alone; the roster updates
    /// go to everyone. With <see cref="CallStateMessage.NeedTicket"/> a fresh ticket is always
    /// generated: the client's previous connection may still be open, and the new
    /// one has to be the connection voice comes in on.
    /// </summary>
    void HandleCallState(Peer from, CallStateMessage message)
    {
        var wasInCall = from.InCall;
        // Example: unmuted on the call and then sending Muted gives changed; toggling mute while
        // off the call doesn't, and a repeat of the same state sends no roster.
        var changed = wasInCall != message.InCall ||
                      (message.InCall && from.Muted != message.Muted);
        from.Muted = message.Muted;
        if (!message.InCall)
        {
            from.InCall = false;
            // Leaving clears the ticket so an unused one can't be redeemed later, and closes the
            // voice connection.
            from.VoiceTicket = Guid.Empty;
            DropVoice(from);
        }
        else
        {
            from.InCall = true;
            if (message.NeedTicket)
            {
                // Any current voice connection closes first; the new ticket goes only over the
                // member's own connection.
                DropVoice(from);
                from.VoiceTicket = Guid.NewGuid();
                from.Connection.Send(new CallTicketMessage(from.VoiceTicket));
            }
        }
        // A ticket request that changes nothing else doesn't rebroadcast the roster.
        if (!changed) return;
        if (wasInCall != message.InCall)
            Log?.Invoke($"{from} {(message.InCall ? "joined" : "left")} the call.");
        UpdateCall();
    }

    void HandleVoiceHello(Peer peer, VoiceHelloMessage hello)
    {
        var member = _members.FirstOrDefault(m => m.Id == hello.ClientId);
        // The hello must name a member who is on the call and holding the exact ticket presented;
        // anything else closes the connection.
        if (member is null || !member.InCall || member.VoiceTicket == Guid.Empty ||
            member.VoiceTicket != hello.Ticket)
        {
            // No ticket, no voice: the ticket went only to the member over their own
            // connection, and it is good for one call connection.
            Log?.Invoke($"Turned away a call connection from {peer.Connection.RemoteEndPoint}: not a ticket the session gave.");
            peer.Connection.Close();
            return;
        }
        // Cleared on use, so a ticket opens at most one call connection.
        member.VoiceTicket = Guid.Empty;
        DropVoice(member);
        // VoiceOf ties this connection to the member; RelayVoice relays only while member.Voice is
        // this same connection.
        peer.VoiceOf = member;
        member.Voice = peer.Connection;
    }

    /// <summary>
    /// Voice from a member while they're on a call, to everyone else who's on it.
    /// Runs on the call connection's reading thread, off the session lock, so it
    /// doesn't wait its turn behind reference checks and snapshots.
    /// </summary>
    void RelayVoice(Peer from, VoiceFrameMessage frame)
    {
        var sender = from.VoiceOf;
        // A replaced or closed call connection fails the ReferenceEquals test, so its late frames
        // are dropped; a muted or departed sender's frames are too.
        if (sender is null || !sender.InCall || sender.Muted ||
            !ReferenceEquals(sender.Voice, from.Connection)) return;
        // A frame larger than the biggest Opus packet is dropped rather than relayed.
        if (frame.Data.Length == 0 || frame.Data.Length > VoiceFormat.MaxPacketBytes) return;

        byte[]? encoded = null;
        // Read once into the loop; it may be one roster change behind, which only decides who
        // hears this frame.
        foreach (var other in Volatile.Read(ref _inCall))
        {
            var connection = other.Voice;
            // Skips the sender, members with no call connection, and any whose backlog exceeds 64
            // KiB, for whom the frame is lost rather than queued.
            if (other == sender || connection is null || connection.QueuedBytes > MaxVoiceQueuedBytes) continue;
            // Encoded lazily, at most once, and only if there is at least one listener.
            encoded ??= MessageCodec.EncodeFrame(new VoicePostedMessage(sender.Id, frame.Seq, frame.Data));
            connection.SendFrame(encoded);
        }
    }

    void UpdateCall()
    {
        // A new array each time, published with Volatile.Write so off-lock readers see a fully
        // built array; the order follows _members.
        Volatile.Write(ref _inCall, _members.Where(m => m.InCall).ToArray());
        // After Stop the roster isn't broadcast.
        if (!_stopped) Broadcast(CallList());
    }

    /// <summary>
    /// Reads the same snapshot the relay uses, so the roster and who hears voice agree.
    /// </summary>
    CallMembersMessage CallList() => new(_inCall.Select(m => new CallMember(m.Id, m.Muted)).ToList());

    static void DropVoice(Peer member)
    {
        // Voice is cleared before closing, so RelayVoice stops choosing it and OnClosed doesn't
        // clear a newer connection.
        var old = member.Voice;
        member.Voice = null;
        old?.Close();
    }

    // === Membership and presence ===

    void Release(Guid objectId, Peer from)
    {
        // Only the owner's release counts; releasing an object someone else claimed does nothing.
        if (!_claims.TryGetValue(objectId, out var owner) || owner != from.Id) return;
        _claims.Remove(objectId);
        // Hand a still-held object to whoever else has it selected.
        foreach (var other in _members)
        {
            // Handed to the first other member, in join order, who has it selected; with none it
            // stays unclaimed.
            if (other != from && other.Selection.Contains(objectId))
            {
                _claims[objectId] = other.Id;
                return;
            }
        }
    }

    void RemoveMember(Peer peer, string how)
    {
        // A member already removed, such as one replaced by a reconnect, isn't processed twice.
        if (!_members.Remove(peer)) return;
        // Claims are released before the selection is cleared, since Release needs the leaving
        // member's id.
        foreach (var id in peer.Selection) Release(id, peer);
        peer.Selection = [];
        var wasInCall = peer.InCall;
        peer.InCall = false;
        peer.VoiceTicket = Guid.Empty;
        DropVoice(peer);
        // No leave broadcast after Stop, because the bye has already gone out.
        if (!_stopped) Broadcast(new UserLeftMessage(peer.Id));
        if (wasInCall) UpdateCall();
        Log?.Invoke($"{peer} {how}. {_members.Count} in the session.");
    }

    void Broadcast(Message message, Peer? except = null)
    {
        // Encoded once for all recipients; only members are sent to, never probes or call
        // connections.
        var frame = MessageCodec.EncodeFrame(message);
        foreach (var peer in _members)
            if (peer != except) peer.Connection.SendFrame(frame);
    }

    /// <summary>
    /// HandleHello sets User before adding a peer to _members, so every member has one.
    /// </summary>
    List<UserInfo> MemberList() => _members.Select(m => m.User!).ToList();

    /// <summary>
    /// Falls back to "someone" when no current member has that id.
    /// </summary>
    string NameOf(Guid clientId) => _members.FirstOrDefault(m => m.Id == clientId)?.User?.Name ?? "someone";

    List<Change> LiveRecordsInOrder()
    {
        // Sorting by kind and then sequence gives a fixed starting order, which Ordering.RefsFirst
        // then rearranges.
        var live = _records.Values
            .Where(r => !r.Current.Deleted)
            .Select(r => r.Current)
            .OrderBy(c => c.Key.Kind)
            .ThenBy(c => c.Seq)
            .ToList();
        // A copy built by walking this list in order must see every record's references
        // ahead of it, which the kind and sequence order alone don't promise; a copy is
        // the one thing that must be self-sufficient, so it's ordered here.
        return Ordering.RefsFirst(live, c => c.Key, c => c.Refs);
    }

    static IEnumerable<List<Change>> Chunk(List<Change> changes)
    {
        var part = new List<Change>();
        var size = 0L;
        foreach (var change in changes)
        {
            part.Add(change);
            // Each change is estimated as its payload plus 64 bytes. Example: three 2 MiB changes
            // make a first part of two (2 MiB + 64, then 4 MiB + 128, which reaches PartBytes) and
            // a last part of one. An empty list yields nothing.
            size += change.Payload.Length + 64;
            if (size < PartBytes) continue;
            yield return part;
            part = [];
            size = 0;
        }
        if (part.Count > 0) yield return part;
    }

    static string Clean(string text, string fallback)
    {
        // Null is treated as empty, so it also gets the fallback.
        text = text?.Trim() ?? "";
        if (text.Length == 0) return fallback;
        return text.Length > 64 ? text[..64] : text;
    }

    /// <summary>
    /// Drops members whose connection stopped answering, connections that never
    /// sent a hello and those with too much queued to send, and saves the session
    /// when it is due.
    /// </summary>
    void Housekeeping()
    {
        var dropped = new List<(Peer Peer, string Why)>();
        SavedState? toSave = null;
        lock (_gate)
        {
            if (_stopped) return;
            var now = Environment.TickCount64;
            foreach (var peer in _peers)
            {
                // The first matching check wins. Members time out on silence; connections with no
                // hello and no voice role get 15 s; anything not dropped for those reasons, call
                // connections included, is dropped only for backlog.
                if (peer.IsMember && now - peer.Connection.LastReceived > _options.ClientTimeout.TotalMilliseconds)
                    dropped.Add((peer, "stopped answering"));
                else if (!peer.IsMember && peer.VoiceOf is null && now - peer.ConnectedAt > 15_000)
                    dropped.Add((peer, "never said hello"));
                else if (peer.Connection.QueuedBytes > MaxQueuedBytes)
                    dropped.Add((peer, "can't keep up"));
            }
            // The flag is cleared at capture; SaveState sets it again on failure, so the next tick
            // retries.
            if (_unsaved && _options.StatePath is not null && now - _lastSave > _options.SaveInterval.TotalMilliseconds)
            {
                toSave = CaptureState();
                _unsaved = false;
                _lastSave = now;
            }
        }
        // Collected under the lock and closed after it is released.
        foreach (var (peer, why) in dropped)
        {
            Warn($"Dropping {peer}: {why}.");
            peer.Connection.Close(new TimeoutException(why));
        }
        if (toSave is not null) SaveState(toSave);
    }

    sealed record SavedState(Guid SessionId, string SessionName, long Seq, List<Change> Records);

    /// <summary>
    /// Only live records are saved; archived markers and their last live versions aren't, so a
    /// restored session can't bring back what was deleted before the save.
    /// </summary>
    SavedState CaptureState() => new(SessionId, SessionName, _seq, LiveRecordsInOrder());

    void SaveState(SavedState state)
    {
        var path = _options.StatePath!;
        // Written beside the target and then moved over it, so a failure while writing leaves the
        // previous state file as it was.
        var tempPath = path + ".saving";
        try
        {
            // The directory is created first, so a state path in a folder that doesn't exist yet
            // can still be saved.
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using (var stream = File.Create(tempPath))
            using (var w = Wire.CreateWriter(stream))
            {
                // Field order has to match LoadState exactly.
                w.Write(StateMagic);
                w.Write(StateFormat);
                Wire.WriteGuid(w, state.SessionId);
                w.Write(state.SessionName);
                w.Write(state.Seq);
                Wire.WriteCount(w, state.Records.Count);
                foreach (var change in state.Records) Wire.WriteChange(w, change);
            }
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Warn($"Couldn't save the session to {path}: {ex.Message}");
            // Taken here because SaveState runs outside the lock.
            lock (_gate) _unsaved = true;
        }
    }

    void LoadState(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var r = Wire.CreateReader(stream))
        {
            if (r.ReadString() != StateMagic) throw new InvalidDataException($"{path} isn't a saved BravaVex session.");
            var format = r.ReadInt32();
            if (format != StateFormat) throw new InvalidDataException($"{path} was saved by a different BravaVex version (format {format}).");
            SessionId = Wire.ReadGuid(r);
            // The saved name is read only to stay aligned in the stream; the configured
            // SessionName is the one used.
            _ = r.ReadString();
            _seq = r.ReadInt64();
            var count = Wire.ReadCount(r);
            for (var i = 0; i < count; i++)
            {
                var change = Wire.ReadChange(r);
                // Every saved record comes back live and ever-live, and Link rebuilds _dependents
                // from its references.
                _records[change.Key] = new StoredRecord { Current = change, LastLivePayload = change.Payload, LastLiveRefs = change.Refs, EverLive = true };
                Link(change.Key, change.Refs);
                _liveCount++;
            }
        }
        Log?.Invoke($"Restored {_liveCount:N0} records from {path}.");
    }

    /// <summary>A record as the session has it: the version everyone gets next, and what it looked like while alive.</summary>
    sealed class StoredRecord
    {
        /// <summary>The current version. While a record is live this holds a payload; once it's deleted it's an archived marker — a <see cref="Change.Deleted"/> change with no payload and no references, which keeps the id anchoring its referrers.</summary>
        public required Change Current { get; set; }

        /// <summary>What the record looked like while alive — kept in memory alongside the archived marker; bringing it back (by a later change that refers to it) reinstates this.</summary>
        public byte[] LastLivePayload { get; set; } = [];

        /// <summary>The last live references (refreshed while alive). Used when it's brought back.</summary>
        public RecordKey[] LastLiveRefs { get; set; } = [];

        /// <summary>Whether the record was ever live — guards the “bring back” path against ids that never existed.</summary>
        public bool EverLive { get; set; }
    }

    /// <summary>A connection as the server sees it: a member, a call connection or one that hasn't said hello yet.</summary>
    sealed class Peer(FramedConnection connection)
    {
        /// <summary>Whether the person is on the call — read by the
        /// threads carrying the voice, off the session's own lock.</summary>
        public volatile bool InCall;

        /// <summary>Whether the person's microphone is off, as they told us — read off-lock like <see cref="InCall"/>.</summary>
        public volatile bool Muted;

        /// <summary>The ticket a member joining the call was handed; a call connection
        /// must present it to carry their voice.</summary>
        public Guid VoiceTicket;

        /// <summary>The connection carrying this member's voice, if they're on a call — replaced when they open a new one, dropped when they hang up.</summary>
        public volatile FramedConnection? Voice;

        /// <summary>Set on a call connection: the member whose voice it carries.</summary>
        public volatile Peer? VoiceOf;
        public FramedConnection Connection { get; } = connection;

        /// <summary>Present for a member (after Hello); null for a connection that never said hello.</summary>
        public UserInfo? User { get; set; }

        /// <summary>When the connection was accepted: one that never says hello gets closed after a grace period.</summary>
        public long ConnectedAt { get; } = Environment.TickCount64;
        /// <summary>
        /// The ids this member has selected, capped at MaxSelection; claims follow it in
        /// HandlePresence and Release.
        /// </summary>
        public HashSet<Guid> Selection { get; set; } = [];
        public CameraInfo? Camera { get; set; }
        public string Activity { get; set; } = "";
        public Guid Following { get; set; }
        public bool IsMember => User is not null;
        /// <summary>
        /// Guid.Empty for a connection that hasn't said hello.
        /// </summary>
        public Guid Id => User?.ClientId ?? Guid.Empty;
        public override string ToString() =>
            User is not null ? $"{User.Name} ({User.Machine})"
            : VoiceOf is { } of ? $"the call connection of {of}"
            : Connection.RemoteEndPoint?.ToString() ?? "a connection";
    }
}
