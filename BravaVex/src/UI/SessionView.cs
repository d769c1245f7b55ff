/*
 * Builds one tab page for a SyncSession and keeps it in step with the session's client: status
 * lines, the people list with follow buttons, call controls, chat and the activity log. The
 * constructor lays out the controls and wires each button to SyncSession or SyncController calls.
 * Handlers don't redraw; they set Stale, and Refresh rebuilds every section from the client's
 * current state and clears it. Each section compares what it would show with what it last showed
 * and writes to its controls only on a difference, so people rows aren't recreated and the chat
 * and activity boxes don't jump on every refresh.
 */
namespace BravaVex.UI;

using Eto.Drawing;
using Eto.Forms;
using BravaVex.Calls;
using BravaVex.Core.Client;
using BravaVex.Core.Protocol;
using BravaVex.Sync;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CA1416 // Rhino panels are Windows-only; the host is the Windows form.

/// One tab per session: its state, people, call, chat and activity.
sealed class SessionView
{
    public SessionView(SyncController sync, SyncSession session)
    {
        _sync = sync;
        Session = session;
        // Tab text goes through TabTitle so long session names don't widen the tab strip.
        Page = new TabPage { Text = TabTitle(session.Name) };

        _status = new Label();
        _detail = new Label { TextColor = SystemColors.DisabledText, Wrap = WrapMode.Word };
        var leave = new Button { Text = "Leave" };
        leave.Click += (_, _) => Leave();

        _people = new StackLayout { Orientation = Orientation.Vertical, Spacing = 6 };
        _callText = new Label { TextColor = SystemColors.DisabledText, Wrap = WrapMode.Word };
        _callButton = new Button { Width = 120 };
        _callButton.Click += (_, _) => JoinOrLeaveCall();
        _muteButton = new Button { Width = 120 };
        _muteButton.Click += (_, _) =>
        {
            // Clicks while not in the call change nothing, but still mark the view stale so the
            // labels are rechecked.
            if (session.Client.InCall)
                session.SetMuted(!session.Client.Muted);
            Stale = true;
        };
        var callButtons = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items =
            {
                new StackLayoutItem(null, true),
                new StackLayoutItem(_muteButton),
                new StackLayoutItem(_callButton),
            },
        };
        _activity = new TextArea { ReadOnly = true, Font = SystemFonts.Label() };
        _chat = new TextArea { ReadOnly = true, Font = SystemFonts.Label() };
        _chatInput = new TextBox { PlaceholderText = "Say something to the others…" };
        _chatInput.KeyDown += (_, e) =>
        {
            // KeyData includes modifiers, so only a bare Enter sends; Handled stops the key going
            // further once it has.
            if (e.KeyData != Keys.Enter)
                return;
            e.Handled = true;
            SendChat();
        };
        var send = new Button { Text = "Send" };
        send.Click += (_, _) => SendChat();

        Page.Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Padding = new Padding(8),
            Spacing = 8,
            Items =
            {
                _status,
                _detail,
                new StackLayout { Orientation = Orientation.Horizontal, Items = { new StackLayoutItem(leave) } },
                new Label { Text = "In this session", Font = new Font(SystemFont.Bold, SystemFonts.Label().Size) },
                new Scrollable { Content = _people, Height = 80, Border = BorderType.Line },
                new Label { Text = "On the call", Font = new Font(SystemFont.Bold, SystemFonts.Label().Size) },
                _callText,
                callButtons,
                new Label { Text = "Chat", Font = new Font(SystemFont.Bold, SystemFonts.Label().Size) },
                new Panel { Height = 120, Content = _chat },
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Items =
                    {
                        new StackLayoutItem(_chatInput, true),
                        new StackLayoutItem(send),
                    },
                },
                new Label { Text = "Activity", Font = new Font(SystemFont.Bold, SystemFonts.Label().Size) },
                new Panel { Content = _activity },
            },
        };
        // Fills every control before the page is first shown.
        Refresh();
    }

    public SyncSession Session { get; }
    public TabPage Page { get; }
    /// <summary>
    /// Starts true; click handlers set it after changing session state, and Refresh clears it first
    /// thing.
    /// </summary>
    public bool Stale { get; set; } = true;

    private readonly SyncController _sync;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly StackLayout _people;
    private readonly TextArea _activity;
    private readonly TextArea _chat;
    private readonly TextBox _chatInput;
    private readonly Label _callText;
    private readonly Button _callButton;
    private readonly Button _muteButton;

    private ActivityEntry? _shownActivityLast;
    /// <summary>
    /// The -1 counts make the first refresh write even an empty chat or log, since 0 never equals
    /// -1.
    /// </summary>
    private int _shownActivityCount = -1;
    private string? _shownPeople;
    private int _shownChatCount = -1;
    private ChatLine? _shownChatLast;

    /// <summary>
    /// A 30-character name becomes its first 21 characters plus an ellipsis, 22 in all; names of 22
    /// or fewer stay whole.
    /// </summary>
    private static string TabTitle(string name) => name.Length > 22 ? name[..21] + "…" : name;

    public void Refresh()
    {
        Stale = false;
        var client = Session.Client;
        var title = TabTitle(Session.Name);
        if (Page.Text != title)
            Page.Text = title;
        // Any status not listed counts as ended and shows the client's end reason when it has one.
        var state = client.Status switch
        {
            SyncStatus.Connecting => "Connecting to " + client.Address + "…",
            SyncStatus.Joining => $"Joining \"{Session.Name}\"… {client.JoinProgress:P0}",
            SyncStatus.Live => Session.IsHosting ? "Hosting \"" + Session.Name + "\"" : "In \"" + Session.Name + "\"",
            SyncStatus.Reconnecting => "\"" + Session.Name + "\": connection lost, reconnecting…",
            _ => client.EndReason ?? "Session ended",
        };
        Show(_status, state);
        var model = string.IsNullOrEmpty(Session.Document.Name) ? "an untitled model" : Session.Document.Name;
        var detail = Session.IsHosting ? $"Others join with BravaVexJoin, or at {string.Join(" or ", Session.HostAddresses)}. In {model}." : $"Session at {client.Address}, in {model}.";
        // Unsent and pending changes are summed so the user sees one count of work still going
        // out.
        if (client.UnsentCount + client.PendingCount > 0)
            detail += $" Sending {client.UnsentCount + client.PendingCount:N0}…";
        Show(_detail, detail);
        RefreshPeople(client);
        RefreshCall(client);
        RefreshChat(client);
        RefreshActivity();
    }

    private void RefreshPeople(SyncClient client)
    {
        var you = new List<string>();
        // Your own row lists only call and follow state; other rows also show machine, activity
        // and selection.
        var yourState = CallState(client, client.ClientId);
        if (yourState is not null) you.Add(yourState);
        var yourFollow = FollowingText(client, Session.Following);
        if (yourFollow is not null) you.Add(yourFollow);

        var rows = new List<(RemoteUser User, string Details, bool Following, bool Follows)>();
        foreach (var user in client.Users.OrderBy(u => u.Info.Name))
        {
            var details = new List<string> { user.Info.Machine };
            var theirCall = CallState(client, user.Info.ClientId);
            if (theirCall is not null) details.Add(theirCall);
            if (user.Activity.Length > 0) details.Add(user.Activity);
            var theirFollow = FollowingText(client, user.Following);
            if (theirFollow is not null) details.Add(theirFollow);
            if (user.Selection.Count > 0) details.Add(Session.Adapter.DescribeHeld(user.Selection));
            var following = Session.Following == user.Info.ClientId;
            // The last flag enables the Follow button: it stays on while you already follow this
            // person so you can stop, and is off for someone Session.FollowsMe reports as
            // following you.
            rows.Add((user, string.Join(" · ", details), following, following || !Session.FollowsMe(user)));
        }
        // One string holding everything the rows display; when it matches the last one, the rows
        // and their buttons are left as they are.
        var shown = UserProfile.Name + UserProfile.Color.ToArgb() + string.Join(" · ", you) + "|" + string.Join("|", rows.Select(r => $"{r.User.Info.ClientId}{r.User.Info.Name}{r.User.Info.Color}{r.Details}{r.Following}{r.Follows}"));
        if (shown == _shownPeople)
            return;
        _shownPeople = shown;

        _people.Items.Clear();
        _people.Items.Add(SyncPanel.PersonRow(UserProfile.Name + " (you)", Color.FromArgb(UserProfile.Color.ToArgb()), string.Join(" · ", you), null));
        foreach (var (user, details, following, canFollow) in rows)
        {
            var follow = new Button { Text = following ? "Stop following" : "Follow", Enabled = canFollow };
            // Each click captures this row's id and following flag; Guid.Empty asks Session.Follow
            // to stop following.
            var id = user.Info.ClientId;
            follow.Click += (_, _) => { Session.Follow(following ? Guid.Empty : id); Stale = true; };
            _people.Items.Add(SyncPanel.PersonRow(user.Info.Name, Color.FromArgb(user.Info.Color), details, follow));
        }
    }

    /// <summary>Assigns the text only when it changed.</summary>
    private static void Show(Label label, string text)
    {
        if (label.Text != text)
            label.Text = text;
    }

    private static string? FollowingText(SyncClient client, Guid leader)
    {
        // Guid.Empty means nobody is being followed; a leader no longer in the user list shows as
        // "someone".
        if (leader == Guid.Empty)
            return null;
        if (leader == client.ClientId)
            return "following you";
        return "following " + (client.Users.FirstOrDefault(u => u.Info.ClientId == leader)?.Info.Name ?? "someone");
    }

    /// <summary>What the call's member list says about one person, nothing when
    /// they aren't in it.</summary>
    private static string? CallState(SyncClient client, Guid clientId)
    {
        // People outside the call's member list get no call text; speaking wins over the muted
        // flag.
        var member = client.CallMembers.FirstOrDefault(m => m.ClientId == clientId);
        if (member is null)
            return null;
        if (client.IsSpeaking(clientId))
            return "speaking";
        return member.Muted ? "in the call (muted)" : "in the call";
    }

    private void RefreshCall(SyncClient client)
    {
        // Other call members by name, yourself excluded, with "Someone" for members not in the
        // user list, sorted so the text is stable.
        var names = client.CallMembers
            .Where(m => m.ClientId != client.ClientId)
            .Select(m => client.Users.FirstOrDefault(u => u.Info.ClientId == m.ClientId)?.Info.Name ?? "Someone")
            .OrderBy(n => n)
            .ToList();
        // One name stands alone; ["Ann", "Bo", "Cy"] becomes "Ann, Bo and Cy".
        var others = names.Count <= 1
            ? string.Join("", names)
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];

        string text;
        if (client.InCall)
        {
            text = names.Count == 0 ? "You're in the call; nobody else is yet." : "You're in the call with " + others + ".";
            if (client.Muted)
                text += " Your microphone is off.";
            if (VoiceDevices.EchoesWithoutHeadphones)
                text += " Wear headphones: without them the others may hear themselves.";
        }
        else
        {
            text = names.Count == 0
                ? "Talk with the others in the session: microphone and speakers, or headphones."
                : others + (names.Count == 1 ? " is" : " are") + " in the call.";
            // Warns that joining here leaves the call you are in within another session.
            if (_sync.CallSession is { } busy && !ReferenceEquals(busy, Session))
                text += " You're in the call of \"" + busy.Name + "\": joining this one leaves it.";
        }
        Show(_callText, text);

        var label = client.InCall ? "Leave call" : "Join call";
        if (_callButton.Text != label)
            _callButton.Text = label;
        // Leaving is always allowed while in a call; joining needs the session to be live.
        _callButton.Enabled = client.InCall || client.Status == SyncStatus.Live;

        var mute = client.Muted ? "Unmute" : "Mute";
        if (_muteButton.Text != mute)
            _muteButton.Text = mute;
        _muteButton.Enabled = client.InCall;
    }

    private void JoinOrLeaveCall()
    {
        // JoinCall returns a description of what went wrong, or null when the join went ahead.
        if (Session.Client.InCall)
            Session.LeaveCall();
        else if (_sync.JoinCall(Session) is { } problem)
            MessageBox.Show(Page, "Couldn't join the call: " + problem, "BravaVex", MessageBoxType.Warning);
        Stale = true;
    }

    private void RefreshChat(SyncClient client)
    {
        var lines = client.Chat;
        var last = lines.Count > 0 ? lines[^1] : null;
        // Change is detected from the count and the identity of the last line, so a new line
        // appended is always noticed.
        if (lines.Count == _shownChatCount && ReferenceEquals(last, _shownChatLast))
            return;
        _shownChatCount = lines.Count;
        _shownChatLast = last;

        // Only while it changed: assigning the text puts the caret at its end anyway.
        _chat.Text = string.Join("\n", lines.Select(l =>
            $"{l.Time:HH:mm}  {(l.Mine ? "You" : l.Name)}: {l.Text}"));
        // The caret at the end scrolls the box to the newest line.
        _chat.CaretIndex = _chat.Text.Length;
    }

    private void SendChat()
    {
        var text = _chatInput.Text?.Trim() ?? "";
        if (text.Length == 0)
            return;
        // On failure the typed text stays in the box so it can be sent again.
        if (Session.Client.SendChat(text))
            _chatInput.Text = "";
        else
            MessageBox.Show(Page, "Not connected to the session right now, so the message wasn't sent.", "BravaVex", MessageBoxType.Warning);
    }

    private void RefreshActivity()
    {
        var entries = Session.Activity;
        var last = entries.Count > 0 ? entries[^1] : null;
        // Activity compares the last entry with Equals, where chat compares the last line by
        // reference.
        if (entries.Count == _shownActivityCount && Equals(last, _shownActivityLast))
            return;
        _shownActivityCount = entries.Count;
        _shownActivityLast = last;
        // Shown only while it changed: assigning the text puts the caret at its
        // end, which would scroll the list away under the reader each time.
        _activity.Text = string.Join("\n", entries.TakeLast(100).Select(e => $"{e.Time:HH:mm}  {e.Text}"));
        // Only the latest 100 entries are written, and the caret at the end keeps the newest in
        // view.
        _activity.CaretIndex = _activity.Text.Length;
    }

    private void Leave()
    {
        // Asks first when leaving would end the session for others; declining keeps the session
        // and this tab as they are.
        if (!Commands.BravaVexLeaveCommand.ConfirmEndingForOthers(Session, RunMode.Interactive))
            return;
        _sync.Leave(Session, null);
    }
}
