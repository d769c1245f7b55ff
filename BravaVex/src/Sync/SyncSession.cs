using System.Collections.Concurrent;
using BravaVex.Calls;
using BravaVex.Core;
using BravaVex.Core.Client;
using BravaVex.Core.Discovery;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using BravaVex.Core.Server;
using BravaVex.Core.Voice;
using BravaVex.Display;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace BravaVex.Sync;

/// <summary>
/// One sync session: a model the tools are syncing and the client that keeps it in step. Hosting a model adds the server
/// behind it, and the others' presence is drawn into the model on screen.
/// </summary>
public sealed class SyncSession
{
    private const int MaxActivity = 300;
    /// <summary>
    /// In milliseconds, compared with Environment.TickCount64: presence is redrawn at most 4 times
    /// a second.
    /// </summary>
    private const long HighlightsInterval = 250;
    /// <summary>
    /// In seconds: an identical line more than two minutes after the last one starts a new entry
    /// instead of raising the count.
    /// </summary>
    private const double RepeatWindow = 120;
    private readonly SyncController _owner;
    private readonly SessionServer _server;
    private BeaconBroadcaster _beacon;
    private readonly SyncClient _client;
    private readonly RhinoDocAdapter _adapter;
    private readonly PresenceConduit _conduit;
    private string _endedBecause;
    private long _lastHighlights;
    private bool _wasBlockEditing;
    private readonly List<ActivityEntry> _activity = [];
    private readonly ConcurrentQueue<string> _serverLog = new();
    private bool _highlightsStale = true;
    private int _lastActivityRepeats;
    private string _lastActivityText = "";
    private Guid _following;
    /// <summary>
    /// For each viewport, the projection it had before following switched it, so StopFollowing can
    /// restore it. Only the first switch is recorded.
    /// </summary>
    private readonly Dictionary<Guid, (bool Perspective, double Lens)> _switchedViewports = [];
    private CameraInfo _followedCamera;
    private string _speaking = "";

    private SyncSession(SyncController owner, RhinoDoc doc, string host, int port, JoinMode mode, string name, Guid expectedId, SessionServer server)
    {
        _owner = owner;
        _server = server;
        PlannedName = name;
        ExpectedSessionId = expectedId;
        // Only a session created new marks the adapter that way; other join modes take the model
        // from the session.
        _adapter = new RhinoDocAdapter(doc, mode == JoinMode.Adopt);
        _client = new SyncClient(
            new SyncClientOptions { Host = host, Port = port, UserName = UserProfile.Name, Color = UserProfile.Color.ToArgb(), Machine = Environment.MachineName, AppVersion = owner.AppVersion, Mode = mode },
            _adapter);
        var client = _client;
        _adapter.Notice += text => AddActivity(text, ActivityKind.Warning);
        _adapter.Attach(client);
        _adapter.Applied += () => { _highlightsStale = true; _conduit?.ForgetShapes(); };
        client.Activity += entry => AddActivity(entry);
        client.StatusChanged += OnStatusChanged;
        client.UsersChanged += () => { _highlightsStale = true; Raise(); };
        client.ChatChanged += Raise;
        // Counts the call's members as last seen, so the prompt below is printed only when a call
        // starts from empty and we aren't in it.
        int membersSeen = 0;
        client.CallChanged += () =>
        {
            var members = client.CallMembers;
            if (membersSeen == 0 && members.Count > 0 && !client.InCall)
            {
                var names = members.Select(m => client.Users.FirstOrDefault(u => u.Info.ClientId == m.ClientId)?.Info.Name ?? "Someone").ToList();
                RhinoApp.WriteLine($"{Prefix}: {string.Join(", ", names)} {(names.Count == 1 ? "is" : "are")} in a call. Join it with BravaVexCall, or Join call in the panel.");
            }
            membersSeen = members.Count;
            Raise();
        };
        client.ChatReceived += line => { if (!line.Mine) RhinoApp.WriteLine($"BravaVex chat{NameSuffix} · {line.Name}: {line.Text}"); };
        _conduit = new PresenceConduit(this) { Enabled = true };
        if (server is not null)
        {
            server.Warning += line => _serverLog.Enqueue(line);
            // The member count is read again on every broadcast through the lambda, so others see
            // it change. If the broadcaster can't start, hosting still goes on.
            try { _beacon = new BeaconBroadcaster(() => BeaconFormat.Encode(server.SessionId, server.SessionName, Environment.MachineName, server.Port, server.MemberCount), Defaults.DiscoveryPort, null); _beacon.Start(); }
            catch (Exception ex) { _beacon?.Dispose(); _beacon = null; AddActivity($"The session isn't announced on the network ({ex.Message}): others join it by address.", ActivityKind.Warning); }
        }
    }

    internal static SyncSession Host(SyncController owner, RhinoDoc doc, string sessionName, int port)
    {
        // Joiners must have this same plug-in version.
        var server = new SessionServer(new SessionServerOptions { SessionName = sessionName, Port = port, RequiredAppVersion = owner.AppVersion });
        server.Start();
        // The host joins its own server over loopback and uploads its model. If that throws, the
        // server it started is stopped again.
        try { return new SyncSession(owner, doc, "127.0.0.1", server.Port, JoinMode.Seed, sessionName, server.SessionId, server); }
        catch { server.Stop("The session couldn't start."); throw; }
    }

    internal static SyncSession Join(SyncController owner, RhinoDoc doc, string host, int port, JoinMode mode, string name, Guid sessionId)
        => new(owner, doc, host, port, mode, name, sessionId, null);

    internal void Start() => _client.Start();

    public SyncClient Client => _client;
    internal RhinoDocAdapter Adapter => _adapter;
    public RhinoDoc Document => _adapter.Document;

    public bool IsHosting => _server is not null;
    /// <summary>
    /// Until the client has connected, this is the id that was expected, which for a join found by
    /// address can be Guid.Empty.
    /// </summary>
    public Guid SessionId => _client.SessionId != Guid.Empty ? _client.SessionId : ExpectedSessionId;
    private Guid ExpectedSessionId { get; }

    /// <summary>The session's name, as far as we know. Until we connect, that's the one we were given.</summary>
    private string PlannedName { get; }
    public string Name => _client.SessionName.Length > 0 ? _client.SessionName : PlannedName;

    /// <summary>The prefix for everything this session tells the command line.</summary>
    private string Prefix => "BravaVex" + NameSuffix;

    /// <summary>" (Name)" when more than one session is open, so their lines stay told apart.</summary>
    private string NameSuffix => _owner.Sessions.Count > 1 ? $" ({Name})" : "";

    public IReadOnlyList<ActivityEntry> Activity => _activity;

    /// <summary>Who this session's view is following, if anyone.</summary>
    public Guid Following => _following;

    internal string EndedBecause => _endedBecause;

    /// <summary>The addresses the host can be reached at, for the panel to offer.</summary>
    public IReadOnlyList<string> HostAddresses
    {
        get
        {
            if (_server is null) return Array.Empty<string>();
            // Falls back to loopback when no reachable address is found, so the panel always has
            // something to offer.
            var hosts = SyncController.LocalAddresses().Select(a => SessionAddress.Format(a, _server.Port)).ToList();
            if (hosts.Count == 0) hosts.Add(SessionAddress.Format("127.0.0.1", _server.Port));
            return hosts;
        }
    }

    /// <summary>What the status line should say, if there's anything going on with this session (joining, sending).</summary>
    internal string Progress => _client.Status switch
    {
        SyncStatus.Connecting => "connecting…",
        SyncStatus.Joining => $"joining {_client.JoinProgress:P0}",
        SyncStatus.Reconnecting => "reconnecting…",
        SyncStatus.Live when _client.UnsentCount > 50 => $"sending {_client.UnsentCount:N0}…",
        _ => "",
    };

    private void Raise() => _owner.RaiseChanged();

    internal void Close(bool modelClosing)
    {
        // When the model is closing, the saved projections are dropped, so StopFollowing below
        // doesn't touch views that are going away.
        if (modelClosing) _switchedViewports.Clear();
        _client.Stop();
        _client.Dispose();
        _adapter.Dispose();
        _conduit.Enabled = false;
        _beacon?.Dispose();
        _beacon = null;
        _server?.Stop("The host ended the session.");
        StopFollowing();
        // Redraws so the others' presence disappears from the model now that the conduit is off.
        Document.Views.Redraw();
    }

    private void OnStatusChanged()
    {
        // Layer adoption by name is turned off once the first sync has finished.
        if (_client.Status == SyncStatus.Live) _adapter.AdoptLayersByName = false;
        // An ended session only records why here; the controller's timer sees EndedBecause and
        // removes it, keeping removal out of this callback.
        if (_client.Status == SyncStatus.Ended) _endedBecause = _client.EndReason ?? "The session ended.";
        else Raise();
    }

    /// <summary>
    /// Called from the owner's timer, about 20 times a second. Drains the network, and a few times a second draws the
    /// others' presence into this model; when following someone, it also matches their view.
    /// </summary>
    internal void Tick()
    {
        try
        {
            while (_serverLog.TryDequeue(out var line)) AddActivity(line, ActivityKind.Warning);

            _adapter.UpdatePresence(_client, _following);
            var blockEditing = _adapter.BlockEditing;
            if (blockEditing != _wasBlockEditing)
            {
                _wasBlockEditing = blockEditing;
                AddActivity(blockEditing
                        ? "Editing a block: changes from the others wait until you Apply or Cancel."
                        : "Block edit over: changes from the others are coming in.",
                    ActivityKind.You);
            }

            // Network changes are held back during a command or block edit, so they never land in
            // the middle of one. 40 ms of the 50 ms tick is given to the client.
            if (!Rhino.Commands.Command.InCommand() && !blockEditing) _client.Tick(TimeSpan.FromMilliseconds(40));

            // Once the client has ended, nothing more is drawn or followed; the controller removes
            // the session after this tick.
            if (_endedBecause is not null) return;

            ShowSpeaking();

            FollowIfNeeded();

            var now = Environment.TickCount64;
            // Redraws only when something changed, and never within 250 ms of the last redraw,
            // e.g. at most 4 redraws a second.
            if (_highlightsStale && now - _lastHighlights >= HighlightsInterval)
            {
                _highlightsStale = false;
                _lastHighlights = now;
                _conduit.Refresh(_client, _adapter);
                Document.Views.Redraw();
            }
        }
        catch (Exception ex)
        {
            AddActivity("Something went wrong: " + ex.Message, ActivityKind.Error);
        }
    }

    internal string JoinCall()
    {
        if (_client.InCall) return null;
        IVoiceDevice device;
        try { device = VoiceDevices.Create(); }
        catch (Exception ex) { return ex.Message; }
        var error = _client.JoinCall(device);
        Raise();
        return error;
    }

    public void LeaveCall()
    {
        _client.LeaveCall();
        Raise();
    }

    public void SetMuted(bool muted)
    {
        _client.SetMuted(muted);
        Raise();
    }

    /// <summary>Tells the panel when somebody in the call starts or stops making noise, so it can mark them.</summary>
    private void ShowSpeaking()
    {
        // The speakers are joined into one string of ids, so the panel is told only when that set
        // changes, not every tick.
        var speaking = _client.InCall ? string.Join(",", _client.CallMembers.Where(m => _client.IsSpeaking(m.ClientId)).Select(m => m.ClientId)) : "";
        if (speaking == _speaking) return;
        _speaking = speaking;
        Raise();
    }

    /// <summary>Whose view changes this session follows. <see cref="Guid.Empty"/> to stop.</summary>
    public void Follow(Guid clientId)
    {
        if (clientId == Guid.Empty) StopFollowing();
        else { _following = clientId; _followedCamera = null; }
        Raise();
    }

    /// <summary>Whether <paramref name="user"/> is trying to keep <paramref name="clientId"/>'s view: directly, or along a chain.</summary>
    /// <remarks>The loop guard is because two people can end up pointing at each other.</remarks>
    internal static bool LooksThrough(SyncClient client, RemoteUser user, Guid clientId)
    {
        var visited = new HashSet<Guid>();
        // Walks the chain of who follows whom; a repeated id ends the walk, so a loop stops
        // instead of spinning, and an unknown user ends the chain.
        for (Guid next = user.Following; next != Guid.Empty && visited.Add(next); next = client.Users.FirstOrDefault(u => u.Info.ClientId == next)?.Following ?? Guid.Empty)
            if (next == clientId) return true;
        return false;
    }

    /// <summary>True when that user follows our view, directly or along a chain.</summary>
    public bool FollowsMe(RemoteUser user) => LooksThrough(_client, user, _client.ClientId);

    private void StopFollowing()
    {
        _following = Guid.Empty;
        _followedCamera = null;
        foreach (var (id, (perspective, lens)) in _switchedViewports)
        {
            var viewport = Document.Views.Find(id)?.MainViewport;
            // A viewport that no longer exists, or is already back in its old projection, is left
            // alone.
            if (viewport is null || viewport.IsPerspectiveProjection == perspective) continue;
            if (perspective) viewport.ChangeToPerspectiveProjection(true, lens);
            else viewport.ChangeToParallelProjection(true);
            viewport.ParentView?.Redraw();
        }
        _switchedViewports.Clear();
    }

    /// <summary>Changes the active viewport's view to the one being followed. Each change to it is taken once: if you then
    /// look somewhere on your own, that's kept until their view changes again.</summary>
    private void FollowIfNeeded()
    {
        if (_following == Guid.Empty) return;
        var user = _client.Users.FirstOrDefault(u => u.Info.ClientId == _following);
        if (user is null) { StopFollowing(); AddActivity("Stopped following: they left.", ActivityKind.You); return; }
        var camera = user.Camera;
        // Each camera the user sends is applied once, so your own looking around is kept until
        // theirs changes. Nothing moves during a command.
        if (camera is null || camera == _followedCamera || Rhino.Commands.Command.InCommand()) return;
        // Two people pulling at each other's view would spiral.
        if (FollowsMe(user)) return;

        var view = Document.Views.ActiveView;
        if (view is null || view.ActiveViewport.ViewportType != ViewportType.StandardModelingViewport) return; // a flat drawing: nothing to match

        // Recorded before the Shows check, so a view that already matches isn't compared again
        // each tick.
        _followedCamera = camera;
        var viewport = view.ActiveViewport;
        if (Shows(viewport, camera)) return;

        if (camera.IsPerspective != viewport.IsPerspectiveProjection)
        {
            // TryAdd keeps the projection from before the first switch, so switching back and
            // forth still restores the original.
            _switchedViewports.TryAdd(viewport.Id, (viewport.IsPerspectiveProjection, viewport.Camera35mmLensLength));
            if (camera.IsPerspective) viewport.ChangeToPerspectiveProjection(true, camera.LensLength);
            else viewport.ChangeToParallelProjection(true);
        }
        viewport.SetCameraLocations(ToPoint(camera.Target), ToPoint(camera.Location));
        viewport.CameraUp = ToVector(camera.Up);
        if (camera.IsPerspective) viewport.Camera35mmLensLength = camera.LensLength;
        else Zoom(viewport, camera);

        view.Redraw();
    }

    private static void Zoom(RhinoViewport viewport, CameraInfo camera)
    {
        var factor = ZoomFactor(viewport, camera);
        // Nothing changes when the factor is unknown (0) or already 1.
        if (factor <= 0 || Math.Abs(factor - 1) < 1e-9 || !viewport.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far)) return;
        var cx = (left + right) / 2;
        var cy = (bottom + top) / 2;
        // Scales the frustum around its centre. For example, factor 2 on a frustum 10 wide turns
        // it into one 20 wide with the same centre.
        var halfWidth = (right - left) / 2 * factor;
        var halfHeight = (top - bottom) / 2 * factor;
        var info = new ViewportInfo(viewport);
        if (info.SetFrustum(cx - halfWidth, cx + halfWidth, cy - halfHeight, cy + halfHeight, near, far))
            viewport.SetViewProjection(info, false);
    }

    /// <summary>How much ours must widen to show all of the followed view; 0 when that can't be told.</summary>
    private static double ZoomFactor(RhinoViewport viewport, CameraInfo camera)
    {
        if (camera.IsPerspective || camera.Width <= 0 || camera.Height <= 0 || !viewport.GetFrustum(out double left, out double right, out double bottom, out double top, out _, out _)) return 0;
        var width = right - left;
        var height = top - bottom;
        // The larger ratio, so both their width and height fit. For example, theirs 20 by 10
        // against ours 10 by 10 gives 2.
        return width > 0 && height > 0 ? Math.Max(camera.Width / width, camera.Height / height) : 0;
    }

    /// <summary>Whether the view already shows the same camera and the same zoom.</summary>
    private static bool Shows(RhinoViewport viewport, CameraInfo camera)
    {
        if (viewport.IsPerspectiveProjection != camera.IsPerspective) return false;
        var position = ToPoint(camera.Location);
        var target = ToPoint(camera.Target);
        // Relative, so the tolerance grows with the distance between camera and target.
        var close = Math.Max(position.DistanceTo(target), 1.0) * 1e-6;
        if (viewport.CameraLocation.DistanceTo(position) > close || viewport.CameraTarget.DistanceTo(target) > close) return false;
        if (viewport.CameraUp.IsParallelTo(ToVector(camera.Up), 1e-6) != 1) return false;
        // Lens length only counts for a perspective view; a parallel one goes by its width.
        if (camera.IsPerspective) return Math.Abs(viewport.Camera35mmLensLength - camera.LensLength) < 1e-6;
        var factor = ZoomFactor(viewport, camera);
        // An unknown zoom counts as matching, so Zoom isn't retried for it every tick.
        return factor == 0 || Math.Abs(factor - 1) < 1e-6;
    }

    private static Rhino.Geometry.Point3d ToPoint(Vec3 v) => new(v.X, v.Y, v.Z);
    private static Rhino.Geometry.Vector3d ToVector(Vec3 v) => new(v.X, v.Y, v.Z);

    internal void AddActivity(string text, ActivityKind kind) => AddActivity(new ActivityEntry(DateTime.Now, text, kind));

    private void AddActivity(ActivityEntry entry)
    {
        // Consecutive repeats of the same line say it again with the count rather than filling the log with copies.
        // A line from a different time is still a different event.
        if (_activity.Count > 0 && entry.Text == _lastActivityText && entry.Kind == _activity[_activity.Count - 1].Kind
            && (entry.Time - _activity[_activity.Count - 1].Time).TotalSeconds <= RepeatWindow)
        {
            _lastActivityRepeats++;
            // Replaces the last entry with the new time and the count, e.g. the third time reads
            // "text (×3)".
            _activity[_activity.Count - 1] = entry with { Text = $"{entry.Text} (×{_lastActivityRepeats})" };
            Raise();
            return;
        }
        _lastActivityText = entry.Text;
        _lastActivityRepeats = 1;
        _activity.Add(entry);
        // Only the newest 300 entries are kept.
        if (_activity.Count > MaxActivity) _activity.RemoveRange(0, _activity.Count - MaxActivity);
        // Lines about what you did yourself stay in the panel only; all the rest are also printed
        // on the command line.
        if (entry.Kind != ActivityKind.You) RhinoApp.WriteLine($"{Prefix}: {entry.Text}");
        Raise();
    }
}
