using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using BravaVex.Core.Voice;

namespace BravaVex.Core.Client;

/// <summary>
/// The joiner's link to a session: it connects, says hello, then keeps a <see cref="ReplicaEngine"/>
/// in step with the host's document. BravaVex.Core has no UI: the shell calls <see cref="Tick"/> and paints.
///
/// The host's document is applied in the background in bounded steps per tick, and when the link
/// drops the client redials on its own: your edits are kept in memory, and when the host is back
/// the session carries on where it stopped.
/// </summary>
public sealed class SyncClient : IDisposable
{
    /// <summary>
    /// Every item carries the connect-loop generation it came from, so Handle can drop mail from a
    /// connection that has since been replaced.
    /// </summary>
    private readonly ConcurrentQueue<(int Generation, object Item)> _inbox = new();
    private readonly Dictionary<Guid, RemoteUser> _users = new();
    private readonly SyncClientOptions _options;
    private readonly CancellationTokenSource _stop = new();
    private readonly ReplicaEngine _engine;
    private readonly List<RejectedMessage> _refusals = [];
    private readonly List<ChatLine> _chat = [];
    private readonly Queue<long> _chatUnconfirmed = new();
    private IReadOnlyList<Guid> _selection = Array.Empty<Guid>();
    private string _activity = "";
    // The newest connection attempt (a dial whose greeting hasn't been answered yet counts).
    private volatile FramedConnection? _latestConnection;
    private volatile bool _ended;
    private int _networkGeneration;
    private System.Threading.Timer? _pinger;
    private FramedConnection? _current;
    private int _generation;
    private bool _everLive;
    private bool _ticking;
    private int _failedAttempts;
    private CameraInfo? _camera;
    private Guid _following;
    private bool _selectionUnsent, _presenceUnsent;
    private long _lastPresenceSent;

    private IReadOnlyList<CallMember> _callMembers = Array.Empty<CallMember>();

    // --- Calls: a second connection carrying audio ---
    private VoiceCall? _call;
    private bool _muted;
    private long _ticketAskedAt;
    private long _lastTicketAsk;
    private int _callRetries;
    private bool _callListIsFirst; // the first list after reconnecting isn't news

    /// <summary>The name of the session you're connected to, once known.</summary>
    public string SessionName { get; private set; } = "";

    /// <param name="document">The shell's adapter: this thread's view of the document.</param>
    public SyncClient(SyncClientOptions options, IDocumentAdapter document)
    {
        _options = options;
        // Outgoing engine messages go through Send, so edits made while offline are not lost here.
        // The engine keeps them dirty until a connection exists.
        _engine = new ReplicaEngine(document, options.ClientId, options.Mode, Send, message => Report(message, ActivityKind.Error));
    }

    /// <summary>Where the session is right now.</summary>
    public SyncStatus Status { get; private set; }

    /// <summary>Set once the session ended, for good (or gave up reconnecting): the reason to show.</summary>
    public string? EndReason { get; private set; }

    /// <summary>This user's stable identity for the session; share it with the host to continue your edits.</summary>
    public Guid ClientId => _options.ClientId;

    /// <summary>This user's display name.</summary>
    public string UserName => _options.UserName;

    /// <summary>The session address being joined, host:port (surrounding text trimmed).</summary>
    public string Address => SessionAddress.Format(_options.Host, _options.Port);

    /// <summary>The host's session identity, once connected.</summary>
    public Guid SessionId { get; private set; }

    /// <summary>While joining or receiving, how far along the host's document is, 0..1.</summary>
    public double JoinProgress => _engine.JoinProgress;

    /// <summary>Changes you've sent that the host hasn't echoed back yet.</summary>
    public int PendingCount => _engine.PendingCount;

    /// <summary>Records you've changed that haven't been sent to the host yet.</summary>
    public int UnsentCount => _engine.DirtyCount;

    /// <summary>True when events are waiting (a wake hint for the shell's main loop).
    /// Best-effort by design, so it reads the concurrent queue's atomic emptiness test rather
    /// than <c>Count</c>.</summary>
    public bool HasIncoming => !_inbox.IsEmpty;

    // --- Users in the session (from the host) ---

    private void OnWelcome(WelcomeMessage welcome)
    {
        // A session id that was already set and now differs means another session is running at
        // the same address. That ends this client rather than merging two documents.
        if (SessionId != Guid.Empty && welcome.SessionId != SessionId)
        {
            // Another session now holds the address: this client was let into the wrong one.
            End($"{Address} is now running a different session (\"{welcome.SessionName}\"). Join it again to open it.");
            return;
        }

        SessionId = welcome.SessionId;
        SessionName = welcome.SessionName;
        _users.Clear();
        foreach (UserInfo info in welcome.Users)
        {
            // The roster leaves out this client, so Users lists only other people.
            if (info.ClientId != ClientId)
            {
                _users[info.ClientId] = new RemoteUser(info);
            }
        }
        UsersChanged?.Invoke();
        // The chat is cleared because the host replays its history, marked Earlier, after the
        // welcome.
        _chat.Clear();
        _chatUnconfirmed.Clear();
        ChatChanged?.Invoke();

        _engine.OnWelcome();

        // Both flags are set so the full presence, selection included, is resent to the new
        // connection.
        _selectionUnsent = true;
        _presenceUnsent = true;
        // The first call list after a (re)join isn't news.
        _callListIsFirst = true;
        // The old audio link and ticket died with the previous connection, so a fresh ticket is
        // requested on the new one.
        if (_call is not null)
        {
            // Reconnecting inside a call: the old link and ticket are gone.
            _call.Disconnect();
            AskForTicket();
        }
        SetStatus(SyncStatus.Joining);
    }

    private void OnChat(ChatPostedMessage chat)
    {
        ChatLine line = new(chat.TimeUtc.ToLocalTime(), chat.ClientId, chat.UserName, chat.Color, chat.Text, chat.ClientId == ClientId);
        _chat.Add(line);
        // For example, with 205 lines the oldest 5 are removed, leaving 200.
        if (_chat.Count > MaxChatLines)
        {
            _chat.RemoveRange(0, _chat.Count - MaxChatLines);
        }

        // A line from the replayed history doesn't confirm anything. Each live echo retires the
        // oldest unconfirmed send.
        if (line.Mine && !chat.Earlier)
        {
            // One of your lines coming back shows the host does understand chat.
            _chatUnconfirmed.TryDequeue(out _);
        }

        ChatChanged?.Invoke();
        if (!chat.Earlier)
        {
            // History catching you up doesn't count as new lines.
            ChatReceived?.Invoke(line);
        }
    }

    /// <summary>A host too old to relay chat says nothing at all back, so a line with no echo
    /// within a few seconds gets a quiet note.</summary>
    private void CheckChatConfirmed()
    {
        // Only the oldest unconfirmed send is timed. After one warning, all pending sends are
        // dropped, so the note appears once per silent batch.
        if (!_chatUnconfirmed.TryPeek(out long sentAt) || Environment.TickCount64 - sentAt < ChatConfirmMs)
        {
            return;
        }

        _chatUnconfirmed.Clear();
        Report("Your chat message didn't reach the session: the host's BravaVex may be from before chat.", ActivityKind.Warning);
    }

    // --- Voice calls: set up over this data connection ---

    /// <summary>Ask the host for a call ticket.</summary>
    private void AskForTicket()
    {
        if (_current is null)
        {
            return;
        }
        _current.Send(new CallStateMessage(InCall: true, Muted: _muted, NeedTicket: true));
        // The first-ask time (cleared when a ticket arrives) and the last-ask time are kept
        // separately. The first drives the old-host timeout and the second the retry spacing.
        _ticketAskedAt = _lastTicketAsk = Environment.TickCount64;
    }

    /// <summary>Leave the call: our side, the host's list, and the microphone.</summary>
    private void EndCall(string? why)
    {
        if (_call is null)
        {
            return;
        }
        _call.Dispose();
        _call = null;
        _ticketAskedAt = 0;
        // Tell the host.
        _current?.Send(new CallStateMessage(InCall: false, Muted: false, NeedTicket: false));
        _muted = false;
        // A null reason means the user left on purpose, so it is reported as Info rather than as a
        // Warning.
        Report(why ?? "You left the call.", why is null ? ActivityKind.Info : ActivityKind.Warning);
        CallChanged?.Invoke();
    }

    /// <summary>The owner's view of the call: relay the link's notices, hang up for keeps, or keep
    /// trying after a drop (a fresh ticket each time).</summary>
    private void CheckCall()
    {
        VoiceCall? call = _call;
        if (call is null)
        {
            return;
        }

        while (call.TryTakeNotice(out string? notice))
        {
            Report(notice!, ActivityKind.Warning);
        }

        string? failure = call.Failed;
        if (failure is not null)
        {
            EndCall("Left the call: " + failure);
            return;
        }

        long now = Environment.TickCount64;
        // An old host is only assumed when the inbox is empty. A ticket that has already arrived
        // but is still queued therefore isn't mistaken for silence.
        if (_ticketAskedAt != 0 && _inbox.IsEmpty && now - _ticketAskedAt > CallTicketMs)
        {
            // The session is answering, yet no ticket: an old host.
            EndCall("The call didn't start: the host's BravaVex may be from before calls.");
            return;
        }

        if (call.IsConnected)
        {
            _callRetries = 0;
        }
        else if (_ticketAskedAt == 0 && call.ConnectionLost && Status == SyncStatus.Live && now - _lastTicketAsk > 2000)
        {
            // Back off a couple of seconds between attempts, and say something once.
            if (++_callRetries == 3)
            {
                Report("The call's connection keeps failing: still trying.", ActivityKind.Warning);
            }
            AskForTicket();
        }
    }

    private void OnCallMembers(IReadOnlyList<CallMember> members, bool quietly = false)
    {
        // After a rejoin the first list only restates who is already in the call, so it is applied
        // without join or leave notices.
        if (!quietly && _callListIsFirst)
        {
            _callListIsFirst = false;
            quietly = true;
        }

        // Membership is compared by ClientId, so a change in mute alone produces no join or leave
        // notices.
        HashSet<Guid> before = _callMembers.Select(m => m.ClientId).ToHashSet();
        HashSet<Guid> after = members.Select(m => m.ClientId).ToHashSet();

        _callMembers = members.ToList();

        foreach (Guid gone in before.Where(id => !after.Contains(id)))
        {
            // The call is told to forget a member who left, even in quiet mode.
            _call?.Forget(gone);
            if (!quietly && gone != ClientId)
            {
                Report(NameOf(gone) + " left the call.", ActivityKind.Info);
            }
        }

        foreach (Guid joined in after.Where(id => !before.Contains(id)))
        {
            if (!quietly)
            {
                if (joined != ClientId)
                {
                    Report(NameOf(joined) + " joined the call.", ActivityKind.Info);
                }
                else if (_call is not null)
                {
                    Report("You're in the call.", ActivityKind.Info);
                }
            }
        }

        CallChanged?.Invoke();
    }

    /// <summary>The other users in the session, once connected.</summary>
    public IReadOnlyCollection<RemoteUser> Users => _users.Values;

    /// <summary>The session's status changed. Read <see cref="Status"/> and <see cref="EndReason"/> from there.</summary>
    public event Action? StatusChanged;

    /// <summary>The roster or anyone's reported selection changed.</summary>
    public event Action? UsersChanged;

    /// <summary>Something that happened in the session, for a human-readable activity log (not every CAD entity).</summary>
    public event Action<ActivityEntry>? Activity;

    /// <summary>The last up-to-<see cref="MaxChatLines"/> lines of the session's chat, for the shell to show.</summary>
    public IReadOnlyList<ChatLine> Chat => _chat;

    /// <summary>The chat changed: new lines, or the replayed history for a catching-up join.</summary>
    public event Action? ChatChanged;

    /// <summary>A line just arrived (someone else's, or your own sent copy).</summary>
    public event Action<ChatLine>? ChatReceived;

    /// <summary>How many chat lines are kept.</summary>
    public const int MaxChatLines = 200;

    /// <summary>How long to wait for a host to echo your own chat line before it's judged to be from before chat.</summary>
    private const int ChatConfirmMs = 5000;

    /// <summary>How long a ticket request may sit unanswered before the host is judged to be from before calls.</summary>
    private const int CallTicketMs = 5000;

    // --- The call, from the owner's seat (null when not in one) ---

    /// <summary>Whether you're in a voice call (see <see cref="JoinCall"/>).</summary>
    public bool InCall => _call is not null;

    /// <summary>Whether you've muted your microphone (you can hear the call while muted).</summary>
    public bool Muted => _muted;

    /// <summary>Who the host has told us is in the session's call right now (possibly nobody).</summary>
    public IReadOnlyList<CallMember> CallMembers => _callMembers;

    /// <summary>The call started, changed (a member joined or left, mute changed) or ended. Read
    /// <see cref="InCall"/>, <see cref="CallMembers"/> and <see cref="IsSpeaking"/> from there.</summary>
    public event Action? CallChanged;

    /// <summary>Whether the call's audio link is connected.</summary>
    internal bool CallConnected => _call?.IsConnected == true;

    /// <summary>Audio frames sent so far.</summary>
    internal long CallFramesSent => _call?.FramesSent ?? 0;

    /// <summary>Is this call member talking right now (your own microphone included).</summary>
    public bool IsSpeaking(Guid clientId) =>
        _call is null
            ? false
            : clientId == ClientId ? _call.IsSpeaking : _call.Mixer.IsSpeaking(clientId);

    /// <summary>Begin connecting and keep connecting until there's a connection or <see cref="Stop"/>
    /// is called.</summary>
    public void Start()
    {
        // The pinger runs every 5 s from the first 5 s, on a thread-pool thread, independent of
        // Tick.
        _pinger = new System.Threading.Timer(_ => PingOrGiveUp(), null, 5000, 5000);
        _ = Task.Run(ConnectLoopAsync);
    }

    /// <summary>Leave the session and stop.</summary>
    public void Stop()
    {
        if (Status == SyncStatus.Ended)
        {
            return;
        }
        Shutdown();
        EndReason = "You left the session.";
        Status = SyncStatus.Ended;
        StatusChanged?.Invoke();
    }

    public void Dispose() => Shutdown();

    /// <summary>Call after making a change: everything changed since the last call is sent to the host.</summary>
    public void MarkDirty(RecordKey key) => _engine.MarkDirty(key);

    /// <summary>
    /// How this user is presenting right now: what they're selecting, which view they're looking at,
    /// what they're doing, and (optionally) whose view they're following.
    /// </summary>
    public void SetPresence(IReadOnlyList<Guid> selection, CameraInfo? camera, string activity, Guid following = default)
    {
        if (!selection.SequenceEqual(_selection))
        {
            // The selection is copied, so later changes to the caller's list can't change what is
            // sent.
            _selection = selection.ToArray();
            _selectionUnsent = true;
        }

        // This change is sent at the slower presence rate. A selection change alone uses the 100
        // ms rate.
        if (camera != _camera || activity != _activity || following != _following)
        {
            _camera = camera;
            _activity = activity;
            _following = following;
            _presenceUnsent = true;
        }
    }

    /// <summary>Post a chat line to the session. False when there's nothing to send or no live session.</summary>
    public bool SendChat(string text)
    {
        text = text.Trim();
        if (text.Length == 0 || _current is null || Status != SyncStatus.Live)
        {
            return false;
        }
        _current.Send(new ChatMessage(text));
        // The send time is kept so CheckChatConfirmed can notice a host that never echoes the
        // line.
        _chatUnconfirmed.Enqueue(Environment.TickCount64);
        return true;
    }

    /// <summary>Join the session's voice call with this device (taken over, or disposed when not used).
    /// Returns null on success (or when already in the call), otherwise the reason to show.</summary>
    public string? JoinCall(IVoiceDevice device)
    {
        if (_call is not null)
        {
            // The device is always taken over. It is disposed on every path that doesn't keep it,
            // including when a call is already running.
            device.Dispose();
            return null;
        }
        if (_current is null || Status != SyncStatus.Live)
        {
            device.Dispose();
            return "Not connected to the session right now.";
        }

        VoiceCall call = new(device, false);
        try
        {
            call.Start();
        }
        catch (Exception ex)
        {
            // A call that failed to start is disposed and never stored, so InCall stays false.
            call.Dispose();
            return "The microphone and speakers didn't start: " + ex.Message;
        }

        _call = call;
        _callRetries = 0;
        AskForTicket();
        CallChanged?.Invoke();
        return null;
    }

    /// <summary>Leave the voice call.</summary>
    public void LeaveCall() => EndCall(null);

    /// <summary>Mute or unmute your microphone in the call.</summary>
    public void SetMuted(bool muted)
    {
        if (_call is null || _muted == muted)
        {
            return;
        }
        _muted = muted;
        _call.Muted = muted;
        _current?.Send(new CallStateMessage(InCall: true, Muted: muted, NeedTicket: false));
        CallChanged?.Invoke();
    }

    /// <summary>Do the session's work on the document's thread, within about <paramref name="budget"/>:
    /// apply what arrived, send what changed, and report what happened.</summary>
    public void Tick(TimeSpan budget)
    {
        // Tick may be re-entered, for example from an event handler that pumps the shell's loop.
        // The nested call returns at once instead of interleaving with the running batch.
        if (_ticking)
        {
            return;
        }
        _ticking = true;
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            // This is forced when local edits are waiting, so the presence goes out before those
            // edits are flushed.
            SendPresenceIfDue(_engine.DirtyCount > 0);
            _engine.RetryDeferred();
            while (true)
            {
                if (_engine.HasJob)
                {
                    // When StepJob returns false the job is still running and the budget is spent.
                    // When it returns true the job has finished, which means the join is complete.
                    if (!_engine.StepJob(clock, budget))
                    {
                        break;
                    }
                    OnJoined();
                }
                else
                {
                    // The order matters here. Local edits are flushed first, then the budget is
                    // checked, and only then is a single inbox item taken. A long inbox therefore
                    // can't starve the sending of edits or overrun the budget. Offline, edits stay
                    // unsent, and the inbox is still read so the session can come back.
                    if ((!_engine.Flush(clock, budget) && _engine.IsLive) || clock.Elapsed >= budget || !_inbox.TryDequeue(out (int Generation, object Item) next))
                    {
                        break;
                    }
                    Handle(next.Generation, next.Item);
                }
            }
            ReportRefusals();
            CheckChatConfirmed();
            CheckCall();
            SendPresenceIfDue(false);
        }
        finally
        {
            // EndApplying runs even if a handler throws, so the engine never stays in its applying
            // state.
            _engine.EndApplying();
            _ticking = false;
        }
    }

    /// <summary>Drop the current connection as if the network had failed.</summary>
    internal void DropConnection() => _latestConnection?.Close(new IOException("Connection dropped by a test."));

    private void Shutdown()
    {
        // This flag and the cancellation both stop the connect loop. The flag also covers a loop
        // that checks before the token is observed.
        _ended = true;
        if (!_stop.IsCancellationRequested)
        {
            _stop.Cancel();
        }
        _call?.Dispose();
        _call = null;
        _pinger?.Dispose();
        // Both the adopted connection and the newest dial are closed, since a dial not yet adopted
        // isn't _current.
        _current?.Close(null);
        _latestConnection?.Close(null);
        _current = null;
    }

    private void Send(Message message)
    {
        // Outside a connection the message is discarded.
        _current?.Send(message);
    }

    // --- Connecting (retried for as long as it takes) ---

    private sealed record ConnectFailed(Exception Error);
    private sealed record ConnectionLost(Exception? Error);
    private sealed record ConnectionOpened(FramedConnection Connection);

    private async Task ConnectLoopAsync()
    {
        TimeSpan delay = TimeSpan.FromSeconds(1); // the first redial is quick; the host may just be rebooting

        while (!_stop.IsCancellationRequested && !_ended)
        {
            // Each dial gets a new generation. It is taken before the dial, so the failures,
            // openings and messages of one attempt all share one number.
            int generation = Interlocked.Increment(ref _networkGeneration);
            TcpClient tcp = new() { NoDelay = true };
            try
            {
                // Each dial gets a few seconds; the Stop button (the stop token) ends it sooner.
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await tcp.ConnectAsync(_options.Host, _options.Port, timeout.Token)
                         .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tcp.Dispose();
                // A cancelled stop token also surfaces here as OperationCanceledException. It is
                // checked first, so leaving the session is not reported as a failed dial.
                if (_stop.IsCancellationRequested)
                {
                    break;
                }
                // A cancellation that reaches this point can only be the 5-second dial timeout, so
                // it is reported as "No answer." rather than as a cancellation.
                _inbox.Enqueue((generation, new ConnectFailed(ex is OperationCanceledException ? new TimeoutException("No answer.") : ex)));
                await DelayAsync(delay).ConfigureAwait(false);
                // The backoff doubles up to a 10-second cap: 1, 2, 4, 8, 10, 10… seconds. A
                // successful connect resets it to 1.
                delay = TimeSpan.FromSeconds(Math.Min(10, delay.TotalSeconds * 2));
                continue;
            }

            delay = TimeSpan.FromSeconds(1);
            FramedConnection connection = new(tcp);
            // Continuations run asynchronously so that completing this from the connection's
            // Closed handler never resumes the connect loop inline on the connection's own thread.
            TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Both handlers are attached before Start, so no message or close can fire before it
            // has somewhere to go.
            connection.MessageReceived += (_, m) => _inbox.Enqueue((generation, m));
            connection.Closed += (_, error) =>
            {
                _inbox.Enqueue((generation, new ConnectionLost(error)));
                closed.TrySetResult();
            };
            // ConnectionOpened is queued before any message from this connection. Handle adopts
            // the connection first, and only after that do the messages pass the generation
            // filter.
            _inbox.Enqueue((generation, new ConnectionOpened(connection)));
            // This is set before the greeting is answered, so the pinger and DropConnection can
            // already close a dial that hangs during the hello.
            _latestConnection = connection;
            connection.Start();
            connection.Send(new HelloMessage(2, _options.ClientId, _options.UserName,
                _options.Color, _options.Machine, _options.AppVersion));

            // Stop closes the connection, and that completes closed.Task, so the loop can leave
            // its wait. Without this the loop would block until the host hung up.
            using (CancellationTokenRegistration forceClose = _stop.Token.Register(() => connection.Close(null)))
            {
                await closed.Task.ConfigureAwait(false);
            }

            // After a drop, the loop only redials when auto-reconnect is on. Otherwise
            // OnConnectionLost ends the session from the Tick thread.
            if (_stop.IsCancellationRequested || _ended || !_options.AutoReconnect)
            {
                break;
            }

            await DelayAsync(delay).ConfigureAwait(false);
        }
    }

    private async Task DelayAsync(TimeSpan delay)
    {
        // A cancelled delay just returns. The loop condition then sees the stop and exits.
        try { await Task.Delay(delay, _stop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private void PingOrGiveUp()
    {
        // This runs on the timer thread, so it reads the volatile field once into a local and
        // works only with that connection.
        FramedConnection? connection = _latestConnection;
        if (connection is null || connection.IsClosed)
        {
            return;
        }

        // For example, with a ServerTimeout of 15 s and the last frame received 16 000 ms ago, the
        // connection is closed. That close queues ConnectionLost, which then drives the reconnect.
        if (Environment.TickCount64 - connection.LastReceived > _options.ServerTimeout.TotalMilliseconds)
        {
            connection.Close(new TimeoutException("The session stopped answering."));
        }
        else
        {
            connection.Send(new PingMessage(Environment.TickCount64));
        }
    }

    private void Handle(int generation, object item)
    {
        switch (item)
        {
            case ConnectFailed failed:
                OnConnectFailed(failed.Error);
                return;
            case ConnectionOpened opened:
                // An opening from an older dial than the adopted one, or one arriving after the
                // session ended, is closed at once so it can't replace the current link.
                if (generation < _generation || Status == SyncStatus.Ended)
                {
                    opened.Connection.Close(null);
                    return;
                }
                _generation = generation;
                _current = opened.Connection;
                // Resetting this lets the next outage report "Can't reach" once more.
                _failedAttempts = 0;
                return;
        }

        // ConnectFailed and ConnectionOpened are handled above without this filter. Everything
        // else must come from the adopted generation.
        if (generation != _generation)
        {
            return; // mail from a connection already gone (a fresh one is open)
        }

        switch (item)
        {
            case ConnectionLost { Error: var error }:
                OnConnectionLost(error);
                break;
            case WelcomeMessage welcome:
                OnWelcome(welcome);
                break;
            case SnapshotMessage snapshot:
                {
                    string? rejection = _engine.OnSnapshotPart(snapshot);
                    if (rejection is not null)
                    {
                        End(rejection);
                    }
                    else if (_engine.IsLive && Status != SyncStatus.Live)
                    {
                        OnJoined();
                    }
                    break;
                }
            case ChangesMessage changes:
                {
                    ChangeTally tally = new();
                    _engine.OnChanges(changes, tally);
                    ReportTally(tally);
                    break;
                }
            case RejectedMessage rejected:
                // Refusals worth reporting are collected until Tick reports them grouped.
                if (_engine.OnRejected(rejected))
                {
                    _refusals.Add(rejected);
                }
                break;
            case PresenceUpdateMessage presence:
                if (_users.TryGetValue(presence.ClientId, out RemoteUser? user))
                {
                    if (presence.Selection is not null)
                    {
                        user.Selection = presence.Selection;
                    }
                    user.Camera = presence.Camera;
                    user.Activity = presence.Activity;
                    user.Following = presence.Following;
                    UsersChanged?.Invoke();
                }
                break;
            case UserJoinedMessage { User: var info } when info.ClientId != ClientId:
                _users[info.ClientId] = new RemoteUser(info);
                UsersChanged?.Invoke();
                Report(info.Name + " joined.", ActivityKind.Info);
                break;
            // Remove sits in the guard, so a leave for an unknown user is ignored without an event
            // or a report.
            case UserLeftMessage { ClientId: var id } when _users.Remove(id, out RemoteUser? gone):
                UsersChanged?.Invoke();
                Report(gone.Info.Name + " left.", ActivityKind.Info);
                break;
            case ChatPostedMessage chat:
                OnChat(chat);
                break;
            // A ticket that arrives when not in a call matches no case and is dropped.
            case CallTicketMessage ticket when _call is not null:
                _ticketAskedAt = 0;
                _call.Connect(_options.Host, _options.Port, ClientId, ticket.Ticket);
                break;
            case CallMembersMessage { Members: var members }:
                OnCallMembers(members);
                break;
            case ByeMessage bye:
                if (bye.Final)
                {
                    End(bye.Reason);
                }
                else
                {
                    Report(bye.Reason, ActivityKind.Warning);
                }
                break;
        }
    }

    private void OnConnectFailed(Exception error)
    {
        if (Status == SyncStatus.Ended)
        {
            return;
        }
        // Only the first failure in a run of retries is reported, so the log doesn't fill with one
        // line every few seconds.
        if (_failedAttempts++ == 0)
        {
            Report($"Can't reach {Address} ({error.Message}). Still trying…", ActivityKind.Warning);
        }
    }

    private void OnConnectionLost(Exception? error)
    {
        // This is cleared before anything else, so sends made during the rest of this handler are
        // dropped instead of going to a closed link.
        _current = null;
        _engine.OnConnectionLost();
        // The link behind the call just closed with everything else; the rejoin asks for a fresh ticket.
        _call?.Disconnect();
        _ticketAskedAt = 0;

        // The host's call list dies with the link; it'll be sent again at the rejoin.
        OnCallMembers(Array.Empty<CallMember>(), quietly: true);

        if (_users.Count > 0)
        {
            _users.Clear();
            UsersChanged?.Invoke();
        }

        // A loss caused by Stop or End stops here, after the local state has been cleared, and
        // neither reports it nor changes the status.
        if (Status == SyncStatus.Ended || _stop.IsCancellationRequested)
        {
            return;
        }

        // Auto-reconnect off: the session ends for the shell to offer trying again.
        if (!_options.AutoReconnect)
        {
            End(error?.Message ?? "The connection to the session closed.");
            return;
        }

        Report("Lost the connection to the session. Reconnecting; your edits are kept and sent when it's back.",
               ActivityKind.Warning);
        SetStatus(SyncStatus.Reconnecting);
    }

    private void OnJoined()
    {
        SetStatus(SyncStatus.Live);
        // The first join names the session. Later joins say "Back in the session."
        Report(_everLive ? "Back in the session." : $"Joined \"{SessionName}\".", ActivityKind.Info);
        _everLive = true;
    }

    private void End(string reason)
    {
        // Shutdown runs before the status change, so no handler of StatusChanged sees a connection
        // that is still open.
        Shutdown();
        _engine.OnConnectionLost();
        if (_users.Count > 0)
        {
            _users.Clear();
            UsersChanged?.Invoke();
        }
        EndReason = reason;
        SetStatus(SyncStatus.Ended);
        Report(reason, ActivityKind.Error);
    }

    private void SetStatus(SyncStatus status)
    {
        if (Status == status)
        {
            return;
        }
        Status = status;
        StatusChanged?.Invoke();
    }

    private void SendPresenceIfDue(bool force)
    {
        // Presence is only sent while joined, and throttled unless forced.
        if (_current is null || (Status != SyncStatus.Live && Status != SyncStatus.Joining))
        {
            return;
        }
        if (!_selectionUnsent && !_presenceUnsent)
        {
            return;
        }
        long now = Environment.TickCount64;
        if (!force && now - _lastPresenceSent < (_selectionUnsent ? 100 : 200))
        {
            return;
        }
        _current.Send(new PresenceMessage(_selectionUnsent ? _selection : null, _camera, _activity, _following));
        _selectionUnsent = _presenceUnsent = false;
        _lastPresenceSent = now;
    }

    // --- Friendly change descriptions ---

    private void ReportTally(ChangeTally tally)
    {
        if (tally.IsEmpty)
        {
            return;
        }
        // Tallies are grouped by author, so one incoming batch gives one line per person. Document
        // settings are named without a count.
        foreach (IGrouping<Guid, (Guid Author, RecordKind Kind, int Added, int Changed, int Deleted)> by in tally.Entries.GroupBy(e => e.Author))
        {
            List<string> parts = [];
            foreach ((_, RecordKind kind, int added, int changed, int deleted) in by)
            {
                if (kind == RecordKind.DocumentSettings)
                {
                    parts.Add("changed the document settings");
                    continue;
                }
                if (added > 0)
                {
                    parts.Add("added " + Describe(kind, added));
                }
                if (changed > 0)
                {
                    parts.Add("changed " + Describe(kind, changed));
                }
                if (deleted > 0)
                {
                    parts.Add("deleted " + Describe(kind, deleted));
                }
            }
            Report(NameOf(by.Key) + " " + string.Join(", ", parts) + ".", ActivityKind.Info);
        }
    }

    private void ReportRefusals()
    {
        // Per (reason, detail) with a count: a batch of 30 refusals for the same reason is one line, not 30.
        if (_refusals.Count == 0)
        {
            return;
        }

        foreach (IGrouping<(RejectReason Reason, string Detail), RejectedMessage> group in
            _refusals.GroupBy(r => (r.Reason, r.Detail)))
        {
            // For example, 30 InUse refusals sharing one detail become a single line reading
            // "those 30 objects".
            int count = group.Count();
            string summary = group.Key.Reason switch
            {
                RejectReason.InUse when group.First().Key.Kind == RecordKind.PlugInData
                    => $"{group.Key.Detail} is editing {(count == 1 ? "that item" : $"those {count} items")}" +
                       $" (a recipe, say), so your change to {(count == 1 ? "it" : "them")} was undone.",
                RejectReason.InUse => $"{group.Key.Detail} has " +
                    $"{(count == 1 ? "that object" : $"those {count} objects")} selected, so your change was undone.",
                RejectReason.HasDependents =>
                    $"Couldn't delete {Describe(group.First().Key.Kind, count)}: other objects still use" +
                    $" {(count == 1 ? "it" : "them")}. Put back.",
                _ => $"The session refused {count} change(s).",
            };
            Report(summary, ActivityKind.Warning);
        }
        _refusals.Clear();
    }

    /// <summary>
    /// Guid.Empty stands for the host itself. An id not in the roster, such as someone who has
    /// already left, shows as "Someone".
    /// </summary>
    private string NameOf(Guid clientId) =>
        clientId == Guid.Empty ? "The session" : _users.TryGetValue(clientId, out RemoteUser? user) ? user.Info.Name : "Someone";

    private static string Describe(RecordKind kind, int n) => kind switch
    {
        RecordKind.Layer => n == 1 ? "1 layer" : $"{n} layers",
        RecordKind.BlockDefinition => n == 1 ? "1 block definition" : $"{n} block definitions",
        RecordKind.Object => n == 1 ? "1 object" : $"{n} objects",
        RecordKind.PlugInData => n == 1 ? "1 plug-in item (a recipe, say)" : $"{n} plug-in items (recipes, say)",
        RecordKind.Layout => n == 1 ? "1 layout" : $"{n} layouts",
        RecordKind.AnnotationStyle => n == 1 ? "1 annotation style" : $"{n} annotation styles",
        RecordKind.Linetype => n == 1 ? "1 linetype" : $"{n} linetypes",
        RecordKind.HatchPattern => n == 1 ? "1 hatch pattern" : $"{n} hatch patterns",
        _ => $"{n} {kind}",
    };

    private void Report(string text, ActivityKind kind) => Activity?.Invoke(new ActivityEntry(DateTime.Now, text, kind));
}
