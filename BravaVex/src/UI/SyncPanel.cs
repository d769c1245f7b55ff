using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using BravaVex.Core;
using BravaVex.Core.Discovery;
using BravaVex.Core.Net;
using BravaVex.Sync;
using Rhino;

namespace BravaVex.UI;

/// <summary>
/// Everything the user sees: who they are, hosting the open model or joining a
/// session hosted elsewhere, and a tab for each session this computer is in.
/// </summary>
[System.Runtime.InteropServices.Guid("b6fe7b62-a9ba-4875-b708-579e4e32f5d5")]
public sealed class SyncPanel : Panel
{
  private readonly SyncController _sync;
  private readonly TextBox _userName;
  private readonly ColorPicker _userColor;
  private readonly TextBox _sessionName;
  private readonly ListBox _found;
  private readonly TextBox _address;
  private readonly Button _join;
  private readonly Label _status = Text("", true);
  private readonly TabControl _tabs;
  private readonly TabPage _sessionsTab;

  private readonly List<SessionView> _views = new();

  private readonly UITimer _timer;
  private bool _stale = true;
  private bool _switching;
  private string _foundShown = "";

  private readonly Dictionary<string, (string Address, Guid Id)> _foundRows = new();

  public SyncPanel()
  {
    _sync = BravaVexPlugIn.Instance.Sync;

    _userName = new TextBox { Text = UserProfile.Name };
    _userName.TextChanged += (_, _) =>
    {
      // A blank name isn't saved, so the last non-blank name is kept.
      if (!string.IsNullOrWhiteSpace(_userName.Text))
        UserProfile.Name = _userName.Text;
    };
    _userColor = new ColorPicker
    {
      Value = Color.FromArgb(UserProfile.Color.ToArgb()),
    };
    _userColor.ValueChanged += (_, _) =>
      UserProfile.Color = System.Drawing.Color.FromArgb(_userColor.Value.ToArgb());

    _sessionName = new TextBox();
    var shareButton = new Button { Text = "Host this model" };
    shareButton.Click += (_, _) => Host();
    _found = new ListBox { Height = 150 };
    _address = new TextBox { PlaceholderText = "or an address, e.g. 192.168.1.20" };
    _join = new Button { Text = "Join" };
    _join.Click += (_, _) => Join();
    _found.MouseDoubleClick += (_, _) => Join();
    _found.SelectedIndexChanged += (_, _) => ShowJoinText();
    _address.TextChanged += (_, _) => ShowJoinText();
    _tabs = new TabControl();
    var page = Column(10,
      _status, Heading("You"), Row("Name", _userName), Row("Colour", _userColor),
      Heading("Host"),
      Text("Share the model that's open now. The others join it from their Rhino.", false),
      Row("Session", _sessionName), shareButton,
      Heading("Sessions on this network"),
      Text("Every session hosted on the network. Each one you join opens in a model of its own, with a tab here.", false),
      _found, _address, _join);
    _sessionsTab = new TabPage { Text = "Sessions", Content = Scrolling(page) };
    _tabs.Pages.Add(_sessionsTab);
    _tabs.SelectedIndexChanged += (_, _) => OnTabPicked();

    // The sessions below a BravaVex marker.
    var sessions = new TableLayout();
    sessions.Rows.Add(new TableRow(new LogoView()));
    sessions.Rows.Add(new TableRow(_tabs) { ScaleHeight = true });

    var contact = KeepLeft(new Label
    {
      Text = "For inquiry contact us at info@vendor.example",
      TextColor = SystemColors.DisabledText,
      Wrap = WrapMode.Word,
    });
    // The colour is set again once loaded, as KeepLeft does for alignment.
    contact.LoadComplete += (_, _) => contact.TextColor = SystemColors.DisabledText;
    sessions.Rows.Add(new TableRow(new TableCell(new TableLayout
    {
      Padding = new Padding(10, 6, 10, 10),
      Rows = { new TableRow(new TableCell(contact, true)) },
    })));
    Content = sessions;
    MinimumSize = new Size(240, 320);

    _timer = new UITimer { Interval = 0.5 };
    _timer.Elapsed += (_, _) => RefreshIfNeeded();
    Load += (_, _) =>
    {
      _sync.Changed += OnSyncChanged;
      RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
      _sync.StartDiscovery();
      _timer.Start();
      // Set on each load because changes raised while the panel was unloaded weren't heard.
      _stale = true;
      RefreshIfNeeded();
      PickTabOf(RhinoDoc.ActiveDoc);
    };
    UnLoad += (_, _) =>
    {
      _sync.Changed -= OnSyncChanged;
      RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
      _timer.Stop();
    };
  }

  /// <summary>Marks the panel to be filled in again on the next tick.</summary>
  private void OnSyncChanged() => _stale = true;

  /// <summary>The tabs follow the model in front.</summary>
  private void OnActiveDocumentChanged(object sender, DocumentEventArgs e)
  {
    // Posted to the UI thread because the event can be raised outside it; a null document falls
    // back to the active one.
    Application.Instance.AsyncInvoke(() => PickTabOf(e.Document ?? RhinoDoc.ActiveDoc));
  }

  /// <summary>
  /// Brings the tab of the given model's session to the front, creating the tabs
  /// of sessions that have none yet.
  /// </summary>
  private void PickTabOf(RhinoDoc doc)
  {
    RefreshTabs();
    var session = _sync.SessionFor(doc);
    SessionView view;
    if (session is null || (view = _views.FirstOrDefault(v => v.Session == session)) is null)
      return;
    Select(view.Page);
  }

  private void Select(TabPage page)
  {
    if (_tabs.SelectedPage == page)
      return;
    // Set around the assignment so OnTabPicked fills the tab in but leaves the models alone; reset
    // in finally so a throw can't leave picks ignored for good.
    _switching = true;
    try
    {
      _tabs.SelectedPage = page;
    }
    finally
    {
      _switching = false;
    }
    // Called here as well, because when the tab is picked in code the handler bails out before
    // bringing anything forward, and the new page still needs filling in.
    RefreshShown();
  }

  /// <summary>The tab picked is filled in, and its session's model brought to the front.</summary>
  private void OnTabPicked()
  {
    RefreshShown();
    // While the code itself is changing the selected tab, the pick must not bring a model forward;
    // otherwise following the model in front would bounce focus back and forth between models.
    if (_switching || _views.FirstOrDefault(v => v.Page == _tabs.SelectedPage) is not { } view)
      return;
    // Compared by runtime serial number rather than by reference, and only brought forward when
    // another model is in front, so picking a tab never re-raises the model already showing.
    if (RhinoDoc.ActiveDoc?.RuntimeSerialNumber != view.Session.Document.RuntimeSerialNumber)
      SyncController.BringForward(view.Session);
  }

  // The timer only runs while the panel is loaded.

  /// <summary>
  /// Every tick: the sessions heard. When something has changed: the tabs, the
  /// status line and the tab in front.
  /// </summary>
  private void RefreshIfNeeded()
  {
    // Runs on every tick, not only when stale, because sessions heard on the network change
    // without raising Changed.
    RefreshFound();
    if (!_stale)
      return;
    _stale = false;
    // Tabs are rebuilt before every view is marked stale, so views added here get marked too.
    RefreshTabs();
    foreach (var view in _views)
      view.Stale = true;
    RefreshStatus();
    // Only the tab in front is refreshed now; the others stay stale until picked, when
    // RefreshShown fills them in.
    RefreshShown();
  }

  /// <summary>One tab per session. Their order is the order they were joined.</summary>
  private void RefreshTabs()
  {
    // Copied with ToList because _views is changed inside the loop.
    foreach (var view in _views.Where(v => !_sync.Sessions.Contains(v.Session)).ToList())
    {
      _views.Remove(view);
      // Removing a page can move the selection to another tab; the flag keeps that from counting
      // as a user pick.
      _switching = true;
      try
      {
        _tabs.Pages.Remove(view.Page);
      }
      finally
      {
        _switching = false;
      }
    }
    foreach (var session in _sync.Sessions.Where(s => _views.All(v => v.Session != s)).ToList())
    {
      var view = new SessionView(_sync, session);
      _views.Add(view);
      _tabs.Pages.Add(view.Page);
      // A newly added session comes to the front, so after several joins in one pass the last one
      // added ends up selected.
      Select(view.Page);
    }
  }

  /// <summary>The tab in front, filled in again.</summary>
  private void RefreshShown()
  {
    var view = _views.FirstOrDefault(v => v.Page == _tabs.SelectedPage);
    if (view is { Stale: true })
      view.Refresh();

    // The session name is filled in only when the Sessions tab is in front, the box is blank and
    // the model in front is in no session, so typed text is never overwritten.
    if (_tabs.SelectedPage == _sessionsTab
      && string.IsNullOrWhiteSpace(_sessionName.Text)
      && RhinoDoc.ActiveDoc is { } doc
      && _sync.SessionFor(doc) is null)
      _sessionName.Text = SessionFlows.DefaultSessionName(doc);
  }

  private void RefreshStatus()
  {
    var all = _sync.Sessions;
    var text = all.Count switch
    {
      0 => _sync.LastEndReason is { } reason ? $"Not in a session. {reason}" : "Not in a session",
      1 => $"{(all[0].IsHosting ? "Hosting" : "In")} \"{all[0].Name}\" (its tab is next to this one)",
      _ => $"In {all.Count} sessions, each in a model of its own, with a tab here",
    };
    var problem = _sync.DiscoveryProblem;
    _status.Text = problem is null ? text : $"{text}. {problem}";
  }

  private void RefreshFound()
  {
    var found = _sync.DiscoveredSessions;
    // What the list shows, so it's only rebuilt when that changes.
    var key = string.Join("|",
      found.Select(s => $"{s.SessionId}{s.Address}{s.Port}{s.MemberCount}{s.SessionName}")
      .Concat(_sync.Sessions.Select(s => $"{s.SessionId}{s.Name}{s.IsHosting}")));
    if (key == _foundShown)
      return;
    _foundShown = key;
    // The selection is kept by key, so it survives the rebuild as long as the same session is
    // still listed.
    var previous = _found.SelectedKey;
    _found.Items.Clear();
    _foundRows.Clear();
    foreach (var session in found)
    {
      var people = session.MemberCount == 1 ? "1 person" : $"{session.MemberCount} people";
      var mine = _sync.Find(session.SessionId) is { } joiner
        ? joiner.IsHosting ? " · hosted here" : " · you're in it"
        : "";
      var address = SessionAddress.Format(session.Address, session.Port);
      var id = session.SessionId.ToString();
      _found.Items.Add(new ListItem
      {
        Text = $"{session.SessionName} - {session.HostMachine}, {people}{mine}",
        Key = id,
      });
      _foundRows[id] = (address, session.SessionId);
    }
    // Each one you're in that isn't heard on the network.
    foreach (var session in _sync.Sessions.Where(s => found.All(f => f.SessionId != s.SessionId)))
    {
      var id = session.SessionId.ToString();
      _found.Items.Add(new ListItem
      {
        Text = $"{session.Name} - {session.Client.Address}{(session.IsHosting ? " · hosted here" : " · you're in it")}",
        Key = id,
      });
      _foundRows[id] = (session.Client.Address, session.SessionId);
    }
    if (_found.Items.Count == 0)
    {
      // The placeholder's empty key is never looked up in _foundRows, so picking it gives Join
      // nothing.
      _found.Items.Add(new ListItem { Text = "(none heard yet)", Key = "" });
    }
    _found.SelectedKey = previous;
    ShowJoinText();
  }

  /// <summary>What Join acts on: the typed address, otherwise the session picked from the list.</summary>
  private (string Address, Guid Id)? Picked() =>
    string.IsNullOrWhiteSpace(_address.Text)
      ? _found.SelectedKey is { Length: > 0 } key && _foundRows.TryGetValue(key, out var row)
        ? row
        : null
      : (_address.Text.Trim(), Guid.Empty);

  private void ShowJoinText() =>
    _join.Text = Picked() is { } chosen && _sync.Find(chosen.Id) is not null ? "Show" : "Join";

  /// <summary>
  /// Hosts the model that's open now. A model already in a session isn't hosted again.
  /// </summary>
  private void Host()
  {
    if (!LicenseGate.Check())
      return;
    if (RhinoDoc.ActiveDoc is not { } doc)
    {
      MessageBox.Show(this, "Open the model to share first.", "BravaVex", MessageBoxType.Information);
      return;
    }
    if (_sync.SessionFor(doc) is { } existing)
    {
      MessageBox.Show(this,
        $"This model is in \"{existing.Name}\" already. Bring the model to share to the front, then Host.",
        "BravaVex", MessageBoxType.Information);
      return;
    }
    var name = string.IsNullOrWhiteSpace(_sessionName.Text)
      ? SessionFlows.DefaultSessionName(doc)
      : _sessionName.Text.Trim();
    if (SessionFlows.Host(doc, name, Defaults.SessionPort) == Rhino.Commands.Result.Success)
      _sessionName.Text = "";
    _stale = true;
  }

  private void Join()
  {
    if (Picked() is not (var address, var sessionId))
    {
      MessageBox.Show(this, "Pick a session from the list, or type the host's address.",
        "BravaVex", MessageBoxType.Information);
      return;
    }

    // A session this computer already holds, never a second connection. Bring the
    // tab forward and its model too.
    if (_sync.Find(sessionId) is { } joined)
    {
      if (_views.FirstOrDefault(v => v.Session == joined) is { } tab)
        Select(tab.Page);
      SyncController.BringForward(joined);
      return;
    }

    if (!LicenseGate.Check())
      return;
    // The session count is taken first so the warning is skipped when a session was added even
    // though the command didn't report Success.
    var before = _sync.Sessions.Count;
    var result = SessionFlows.Join(RhinoDoc.ActiveDoc, address);
    if (result != Rhino.Commands.Result.Success
      && result != Rhino.Commands.Result.Nothing
      && _sync.Sessions.Count == before)
      MessageBox.Show(this, "Couldn't join: the command line says why.", "BravaVex", MessageBoxType.Warning);
    _address.Text = "";
    _stale = true;
  }

  /// <summary>
  /// A page that scrolls instead of growing with the words in it, and takes the
  /// panel's width, so the wraps stay.
  /// </summary>
  internal static Scrollable Scrolling(Control page)
  {
    var scroll = new Scrollable
    {
      Border = BorderType.None,
      Content = page,
      ExpandContentWidth = true,
    };
    // Pinned to the client width, never below 200, so word-wrapped labels wrap to the panel
    // instead of widening the page.
    scroll.SizeChanged += (_, _) => page.Width = Math.Max(200, scroll.ClientSize.Width);
    return scroll;
  }

  internal static TableLayout Column(int padding, params Control[] items)
  {
    var layout = new TableLayout { Padding = new Padding(padding), Spacing = new Size(0, 8) };
    foreach (var item in items)
      layout.Rows.Add(new TableRow(new TableCell(item, true)));
    // A last empty row takes up the spare height so the items stay packed at the top.
    layout.Rows.Add(new TableRow { ScaleHeight = true });
    return layout;
  }

  internal static Label Text(string text, bool bold = false)
  {
    var label = new Label { Text = text, Wrap = WrapMode.Word };
    if (bold)
    {
      label.Font = SystemFonts.Bold();
      // The bold font is set again once loaded, as KeepLeft does for alignment.
      label.LoadComplete += (_, _) => label.Font = SystemFonts.Bold();
    }
    return KeepLeft(label);
  }

  /// <summary>
  /// Keeps a label at the left of its space; the alignment is set again once the
  /// control has loaded.
  /// </summary>
  internal static Label KeepLeft(Label label)
  {
    label.TextAlignment = TextAlignment.Left;
    label.LoadComplete += (_, _) => label.TextAlignment = TextAlignment.Left;
    return label;
  }

  internal static Control Heading(string text) => Text(text, true);

  internal static Control Row(string label, Control control) =>
    new TableLayout
    {
      Spacing = new Size(6, 0),
      Rows =
      {
        new TableRow(
          new TableCell(KeepLeft(new Label { Text = label, Width = 60, VerticalAlignment = VerticalAlignment.Top }), false),
          new TableCell(control, true)),
      },
    };

  /// <summary>A person: their colour, their name, a word under it, and an optional button.</summary>
  internal static Control PersonRow(string name, Color color, string detail, Button action)
  {
    var swatch = new Drawable
    {
      Size = new Size(14, 14),
    };
    swatch.Paint += (_, e) =>
      e.Graphics.FillEllipse(color, 1, 1, 12, 12);
    var who = Column(0,
      Text(name),
      KeepLeft(new Label { Text = detail, TextColor = SystemColors.DisabledText, Wrap = WrapMode.Word }));
    who.Spacing = new Size(0, 0);
    var row = new TableRow(new TableCell(swatch, false), new TableCell(who, true));
    if (action is not null)
      row.Cells.Add(new TableCell(action, false));
    return new TableLayout { Spacing = new Size(6, 0), Rows = { row } };
  }
}
