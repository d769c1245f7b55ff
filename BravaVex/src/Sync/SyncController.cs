/*
 * Keeps the open sync sessions for the plug-in, each tied to one Rhino document by its runtime
 * serial number, and drives them all from one shared UI timer. Host and Join refuse a document
 * that already has a session; Add then lists the session, starts the timer if it is the first, and
 * starts the session. Each tick lets every session do its work, removes any that report an end
 * reason, and refreshes the status-bar line. Remove closes a session, records why it ended and
 * stops the timer once none are left. Changed fires when sessions are added or removed or the
 * status line changes, and discovery of announced sessions runs separately through a listener
 * started on demand.
 */
using Eto.Forms;
using BravaVex.Calls;
using BravaVex.Core;
using BravaVex.Core.Client;
using BravaVex.Core.Discovery;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using BravaVex.Display;
using Rhino;
using Rhino.PlugIns;

namespace BravaVex.Sync;

/// <summary>Holds the open sync sessions. One model can be in one session, and a host gets its own.</summary>
public sealed class SyncController : IDisposable
{
    private readonly PlugIn _plugin;
    private BeaconListener _listener;
    private UITimer _timer;
    /// <summary>
    /// Set while OnTimer runs, so a timer event that arrives before the previous one finishes is
    /// skipped rather than nested.
    /// </summary>
    private bool _ticking;
    private readonly List<SyncSession> _sessions = [];
    /// <summary>
    /// Last text put on the status bar; ShowProgress compares against it so the pane and Changed
    /// are touched only when the text differs.
    /// </summary>
    private string _lastProgress = "";

    internal SyncController(PlugIn plugin)
    {
        _plugin = plugin;
        // Unsubscribed in Dispose; a closed document ends its session with modelClosing set.
        RhinoDoc.CloseDocument += OnCloseDocument;
    }

    /// <summary>Fired when anything the panels show changes.</summary>
    public event Action Changed;

    internal void RaiseChanged() => Changed?.Invoke();
    internal string AppVersion => _plugin.Version;

    /// <summary>The open sessions, on their way (<c>Joining ...</c>) or in them.</summary>
    public IReadOnlyList<SyncSession> Sessions => _sessions;

    public bool InSession => _sessions.Count > 0;

    /// <summary>Why the last session ended, left on the panel until the next one starts.</summary>
    public string LastEndReason { get; private set; }

    public string DiscoveryProblem => _listener?.Problem;

    /// <summary>
    /// Sessions match a document by runtime serial number, and a null document gives null rather
    /// than throwing; Find treats Guid.Empty the same way.
    /// </summary>
    public SyncSession SessionFor(RhinoDoc doc) => doc is null ? null : _sessions.FirstOrDefault(s => s.Adapter.DocumentSerial == doc.RuntimeSerialNumber);
    public SyncSession Find(Guid sessionId) => sessionId == Guid.Empty ? null : _sessions.FirstOrDefault(s => s.SessionId == sessionId);

    /// <summary>The session the call is in, if any.</summary>
    public SyncSession CallSession => _sessions.FirstOrDefault(s => s.Client.InCall);

    public void StartDiscovery()
    {
        // Only one listener is ever made, so later calls do nothing even if the first start
        // reported a problem.
        if (_listener is not null) return;
        _listener = new BeaconListener(Defaults.DiscoveryPort);
        _listener.Start();
        if (_listener.Problem is not null) RhinoApp.WriteLine("BravaVex: " + _listener.Problem);
    }

    public IReadOnlyList<SessionBeacon> DiscoveredSessions => _listener?.Sessions ?? [];

    /// <summary>Opens a session over the model, with its own server and the model as its content.</summary>
    public SyncSession Host(RhinoDoc doc, string sessionName, int port)
    {
        var existing = SessionFor(doc);
        if (existing is not null) throw new InvalidOperationException($"This model is already in session \"{existing.Name}\".");
        return Add(SyncSession.Host(this, doc, sessionName, port));
    }

    public SyncSession Join(RhinoDoc doc, string host, int port, JoinMode mode, string name, Guid sessionId)
    {
        var existing = SessionFor(doc);
        if (existing is not null) throw new InvalidOperationException($"This model is already in session \"{existing.Name}\".");
        return Add(SyncSession.Join(this, doc, host, port, mode, name, sessionId));
    }

    private SyncSession Add(SyncSession session)
    {
        // Starting a session clears the end reason the panel was still showing.
        LastEndReason = null;
        _sessions.Add(session);
        if (_timer is null)
        {
            // 0.05 seconds gives about 20 ticks a second; the timer exists only while at least one
            // session is open.
            _timer = new UITimer { Interval = 0.05 };
            _timer.Elapsed += OnTimer;
            _timer.Start();
        }
        session.Start();
        Changed?.Invoke();
        return session;
    }

    public void Leave(SyncSession session, string reason = null) => Remove(session, reason ?? (session.IsHosting ? "You ended the session." : "You left the session."));

    public void LeaveAll(string reason)
    {
        // Copies the list first because Remove changes it during the loop.
        foreach (var session in _sessions.ToList()) Remove(session, reason);
    }

    private void Remove(SyncSession session, string reason, bool modelClosing = false)
    {
        // A session already removed is ignored, so a second Leave, or a close after the session
        // ended, does nothing.
        if (!_sessions.Remove(session)) return;
        session.Close(modelClosing);
        // For example, a guest leaving a session named Shop gives "Shop": You left the session.
        LastEndReason = $"\"{session.Name}\": {reason}";
        if (_sessions.Count == 0 && _timer is not null)
        {
            _timer.Stop();
            _timer.Elapsed -= OnTimer;
            _timer = null;
        }
        // Runs so the status line drops the removed session's progress.
        ShowProgress();
        Changed?.Invoke();
    }

    public void Dispose()
    {
        RhinoDoc.CloseDocument -= OnCloseDocument;
        _listener?.Dispose();
        _listener = null;
    }

    private void OnCloseDocument(object sender, DocumentEventArgs e)
    {
        var session = _sessions.FirstOrDefault(s => s.Adapter.DocumentSerial == e.DocumentSerialNumber);
        // With modelClosing, Close forgets the viewports switched while following instead of
        // restoring them in a closing model.
        if (session is not null) Remove(session, session.IsHosting ? "The session's model was closed, which ended the session." : "The session's model was closed, so you left the session.", modelClosing: true);
    }

    /// <summary>Puts the session's document on top.</summary>
    public static void BringForward(SyncSession session)
    {
        // Any failure to find or raise the window is swallowed, so callers never see an error.
        try
        {
            var window = Rhino.UI.RhinoEtoApp.MainWindowForDocument(session.Document);
            window?.BringToFront();
            window?.Focus();
        }
        catch (Exception) { }
    }

    public string JoinCall(SyncSession session)
    {
        var other = CallSession;
        // Only one call at a time across sessions: joining another session's call first leaves the
        // current one and notes that in its activity. The result is null when joined or already in
        // the call, otherwise an error message.
        if (other is not null && other != session)
        {
            other.LeaveCall();
            other.AddActivity($"You left the call to join the one in \"{session.Name}\".", ActivityKind.You);
        }
        return session.JoinCall();
    }

    private void OnTimer(object sender, EventArgs e)
    {
        if (_ticking) return;
        _ticking = true;
        try
        {
            // A copy, since Remove can change the list; sessions removed earlier in this pass are
            // skipped below.
            foreach (var session in _sessions.ToList())
            {
                if (!_sessions.Contains(session)) continue;
                session.Tick();
                var ended = session.EndedBecause;
                if (ended is not null)
                {
                    // The session name is added only when more than one session is open, counting
                    // the one about to be removed.
                    RhinoApp.WriteLine(_sessions.Count > 1 ? $"BravaVex ({session.Name}): {ended}" : $"BravaVex: {ended}");
                    Remove(session, ended);
                }
            }
            ShowProgress();
        }
        finally
        {
            _ticking = false;
        }
    }

    /// <summary>The active model's session gets the status line, or else the first session with something going on.</summary>
    private void ShowProgress()
    {
        var session = SessionFor(RhinoDoc.ActiveDoc);
        // Falls back when no document is active or its session is idle: with the active session
        // Live and quiet and another one joining, the other's joining line is shown.
        if (session is null || session.Progress.Length == 0) session = _sessions.FirstOrDefault(s => s.Progress.Length > 0);
        var line = session is null ? "" : _sessions.Count > 1 ? $"BravaVex ({session.Name}): {session.Progress}" : $"BravaVex: {session.Progress}";
        if (line == _lastProgress) return;
        _lastProgress = line;
        if (line.Length == 0) Rhino.UI.StatusBar.ClearMessagePane();
        else Rhino.UI.StatusBar.SetMessagePane(line);
        Changed?.Invoke();
    }

    internal static IEnumerable<string> LocalAddresses()
    {
        System.Net.NetworkInformation.NetworkInterface[] interfaces;
        // If interfaces can't be listed, the sequence is simply empty.
        try { interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces(); }
        catch (System.Net.NetworkInformation.NetworkInformationException) { yield break; }
        foreach (var networkInterface in interfaces)
        {
            if (networkInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are offered, and link-local 169.254.x.x ones are skipped
                // since others can't usually reach them.
                if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)) continue;
                yield return address.Address.ToString();
            }
        }
    }

    /// <summary>
    /// The packed ARGB value is read, then alpha forced to 255 so a colour stored with zero or
    /// partial alpha still draws opaque.
    /// </summary>
    internal static System.Drawing.Color ColorOf(UserInfo user) => System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(user.Color));
}
