/*
 * End-to-end tests of the plugin's commands. Command lines are typed into models through Host.
 * This process's plugin controller is this user, and a second SyncController with models of its
 * own is the other person. The helpers host or join a session, then use Host.Until until the
 * client is Live and both models hold as many objects. Shapes gives a sorted, one-line-per-object
 * summary, so two models can be compared as lists. The tests rely on Host.Printed returning only
 * the text printed since the previous call.
 */
using BravaVex.Core.Client;
using BravaVex.Sync;
using Rhino;
using Rhino.DocObjects;

namespace BravaVex.Tests;

/// <summary>
/// Each command's job, typed into the stand-in host. The other person's copy of the program is a
/// second controller in the same process, with a model of its own.
/// </summary>
public sealed class CommandTests : IDisposable
{
    /// <summary>
    /// A fresh blank model for each test, since each test gets a new instance of this class.
    /// </summary>
    readonly RhinoDoc _mine = Host.NewModel();
    /// <summary>
    /// The other controller uses the same plugin instance but keeps its own sessions and models.
    /// </summary>
    readonly SyncController _other = new(BravaVexPlugIn.Instance!);

    static SyncController Mine => BravaVexPlugIn.Instance!.Sync!;

    public void Dispose()
    {
        // Both sides leave every session, so the next test starts with none, and Printed drains
        // leftover output.
        Mine.LeaveAll("The test is over.");
        _other.LeaveAll("The test is over.");
        _other.Dispose();
        Host.Printed();
    }

    /// <summary>What a model holds, one line an object: kind, layer and where it is.</summary>
    static List<string> Shapes(RhinoDoc doc) => doc.Objects.GetObjectList(new ObjectEnumeratorSettings())
        .Select(o => $"{o.ObjectType} on {doc.Layers.FindIndex(o.Attributes.LayerIndex)?.Name}: {o.Geometry.GetBoundingBox(true)}")
        .Order().ToList();

    /// <summary>Runs command lines in a model, as typed at its window.</summary>
    static void In(RhinoDoc doc, params string[] lines)
    {
        // Commands run in the active model, so it is activated before the lines are typed.
        Host.Activate(doc);
        foreach (var line in lines) Host.Run(line);
    }

    /// <summary>The other person hosts a model of theirs holding a point on layer Walls.</summary>
    SyncSession OtherHosts(string name)
    {
        var theirs = Host.NewModel();
        In(theirs, "Layer Walls", "Point 1,2,3");
        // The other person hosts on fixed port 7878.
        var session = _other.Host(theirs, name, 7878);
        Host.Until(() => session.Client.Status == SyncStatus.Live);
        return session;
    }

    /// <summary>This copy joins the other's session by address, in the blank model of this test.</summary>
    SyncSession JoinOthers(SyncSession hosted)
    {
        In(_mine, "BravaVexJoin " + hosted.Client.Address);
        var session = Mine.Sessions.Single();
        // Waits until this client is Live and holds as many objects as the hosted model, then
        // until the host's client lists one other user.
        Host.Until(() => session.Client.Status == SyncStatus.Live && Shapes(_mine).Count == Shapes(hosted.Document).Count);
        Host.Until(() => hosted.Client.Users.Count == 1);
        return session;
    }

    /// <summary>The other person joins this copy's session, in a new model of theirs.</summary>
    SyncSession OtherJoins(SyncSession mine) =>
        _other.Join(Host.NewModel(), "127.0.0.1", int.Parse(mine.Client.Address.Split(':')[1]), JoinMode.Adopt, mine.Name, mine.SessionId);

    [Fact]
    public void HostSharesTheModelWithWhoeverJoins()
    {
        // The point and line are drawn before hosting, so the session starts with two objects.
        In(_mine, "Layer Walls", "Point 1,2,3", "Line 0,0,0 5,0,0", "BravaVexHost Friday");
        var hosted = Mine.Sessions.Single();
        Assert.True(hosted.IsHosting);
        Assert.Contains("BravaVex: hosting \"Friday\"", Host.Printed());

        var joined = OtherJoins(hosted);
        // The joiner's model counts as caught up once it holds both objects.
        Host.Until(() => joined.Client.Status == SyncStatus.Live && Shapes(joined.Document).Count == 2);
        Assert.Equal(Shapes(_mine), Shapes(joined.Document));
        Assert.Contains("joined", Host.Printed());
    }

    [Fact]
    public void JoinFromTheListHeardOnTheNetworkIntoThisBlankModel()
    {
        var hosted = OtherHosts("Aa first on the list");
        // "1" picks the first session in the list heard on the network, and the command prints
        // that numbered list.
        In(_mine, "BravaVexJoin 1");
        Assert.Contains("1. Aa first on the list", Host.Printed());
        var joined = Mine.Sessions.Single();
        // A blank model is joined in place, so the session's document is this test's own model.
        Assert.Same(_mine, joined.Document);
        Host.Until(() => Shapes(_mine).Count == 1);
        Assert.Equal(Shapes(hosted.Document), Shapes(_mine));
    }

    [Fact]
    public void JoinFromAModelWithContentOpensTheSessionInANewModel()
    {
        var hosted = OtherHosts("Into a new model");
        // This model already holds a point, so the join opens a new model and this one keeps its
        // single point.
        In(_mine, "Point 9,9,9", "BravaVexJoin " + hosted.Client.Address);
        Assert.Contains("in a new model", Host.Printed());
        var joined = Mine.Sessions.Single();
        Assert.NotSame(_mine, joined.Document);
        Host.Until(() => Shapes(joined.Document).Count == 1);
        Assert.Equal(Shapes(hosted.Document), Shapes(joined.Document));
        Assert.Single(Shapes(_mine));
    }

    [Fact]
    public void EditsSyncBothWaysAndAChangeToWhatTheOtherHasSelectedIsUndone()
    {
        var hosted = OtherHosts("Edits");
        var theirs = hosted.Document;
        JoinOthers(hosted);

        // The line is drawn after creating layer Doors, so it lands on Doors on both sides.
        In(theirs, "Layer Doors", "Line 0,0,0 5,0,0");
        Host.Until(() => Shapes(_mine).Count == 2);
        Assert.Equal(Shapes(theirs), Shapes(_mine));
        Assert.Contains(_mine.Layers, l => l.Name == "Doors");

        In(_mine, "SelAll", "Move 1,0,0", "SelNone");
        // Moving by 1,0,0 takes the point from 1,2,3 to 2,2,3.
        Host.Until(() => Shapes(theirs).Contains("Point on Walls: 2,2,3 to 2,2,3"));
        In(_mine, "SelAll", "Delete");
        Host.Until(() => Shapes(theirs).Count == 0);

        // The other person selects their new point, and this side waits until it sees that
        // selection.
        In(theirs, "Point 7,7,7", "SelAll");
        Host.Until(() => Shapes(_mine).Count == 1);
        Host.Until(() => Mine.Sessions.Single().Client.Users.Single().Selection.Count == 1);
        // Moving an object the other person has selected is undone, so the point ends up back at
        // 7,7,7 on Doors on both sides.
        In(_mine, "SelAll", "Move 0,0,1", "SelNone");
        Host.Until(() => Host.Printed().Contains("selected, so your change was undone"));
        Host.Until(() => Shapes(_mine).SequenceEqual(["Point on Doors: 7,7,7 to 7,7,7"]));
        Assert.Equal(Shapes(theirs), Shapes(_mine));
    }

    [Fact]
    public void PresenceIsDrawnAndFollowMatchesTheOthersView()
    {
        var hosted = OtherHosts("Presence");
        var theirs = hosted.Document;
        JoinOthers(hosted);

        // The other person's camera arrives as presence, and this side's last drawn frame then
        // shows that user's name.
        In(theirs, "SelAll", "SetCamera 10,10,10 1,2,3");
        Host.Until(() => Mine.Sessions.Single().Client.Users.Single().Camera is { Location.X: 10 });
        Host.Until(() => _mine.Views.LastFrame.Any(line => line.Contains(UserProfile.Name)));

        // Following user 1 moves this model's active viewport onto the other's camera location and
        // target.
        In(_mine, "BravaVexFollow 1");
        Assert.Contains("following", Host.Printed());
        Host.Until(() => _mine.Views.ActiveView!.ActiveViewport.CameraLocation.ToString() == "10,10,10");
        Assert.Equal("1,2,3", _mine.Views.ActiveView!.ActiveViewport.CameraTarget.ToString());
    }

    [Fact]
    public void ChatReachesTheOthers()
    {
        var hosted = OtherHosts("Chat");
        JoinOthers(hosted);
        // Drains earlier output, so the check below sees only the chat echo.
        Host.Printed();
        In(_mine, "BravaVexChat Looks good");
        // On the host side, the received line is not marked as its own.
        Host.Until(() => hosted.Client.Chat.Any(line => line.Text == "Looks good" && !line.Mine));
        Assert.Contains(": Looks good", Host.Printed());
    }

    [Fact]
    public void CallAndMuteSayCallsNeedWindowsOrMac()
    {
        JoinOthers(OtherHosts("Call"));
        Host.Printed();
        In(_mine, "BravaVexCall", "BravaVexMute");
        // The output is compared exactly, after removing "\r" so line endings match on every
        // platform.
        Assert.Equal(
            "BravaVex: couldn't join the call. Calls work in Rhino for Windows and for Mac.\n" +
            "BravaVex: not in a call. BravaVexCall joins the session's call.\n", Host.Printed().Replace("\r", ""));
    }

    [Fact]
    public void StatusTellsTheSessionAndWhoIsIn()
    {
        // Before any session, status says so.
        In(_mine, "BravaVexStatus");
        Assert.StartsWith("BravaVex: not in a session.", Host.Printed());
        var hosted = OtherHosts("Status");
        JoinOthers(hosted);
        In(_mine, "BravaVexStatus");
        var printed = Host.Printed();
        Assert.Contains($"BravaVex: joined \"Status\" at {hosted.Client.Address}, Live (this model).", printed);
        // Each user is listed with their machine name and what they have selected.
        Assert.Contains($"  {UserProfile.Name} ({Environment.MachineName}): nothing selected", printed);
    }

    [Fact]
    public void LeaveAsJoinerAsHostAfterAskingAndByClosingTheModel()
    {
        var hosted = OtherHosts("Leave");
        JoinOthers(hosted);
        In(_mine, "BravaVexLeave");
        Assert.Contains("BravaVex: you left \"Leave\".", Host.Printed());
        Assert.Empty(Mine.Sessions);
        // After the joiner leaves, the host's client lists no users.
        Host.Until(() => hosted.Client.Users.Count == 0);

        In(_mine, "BravaVexHost Mine");
        var mine = Mine.Sessions.Single();
        var joined = OtherJoins(mine);
        Host.Until(() => mine.Client.Users.Count == 1);
        // A host leaving is asked to confirm: "No" keeps the session, "Yes" ends it for everyone,
        // and the other person's session is then removed.
        In(_mine, "BravaVexLeave No");
        Assert.Single(Mine.Sessions);
        In(_mine, "BravaVexLeave Yes");
        Assert.Empty(Mine.Sessions);
        Host.Until(() => !_other.Sessions.Contains(joined));
        Assert.Contains("The host ended the session.", Host.Printed());

        In(_mine, "BravaVexJoin " + hosted.Client.Address);
        // Closing the session's model leaves the session and records why in LastEndReason.
        In(Mine.Sessions.Single().Document, "Close");
        Assert.Empty(Mine.Sessions);
        Assert.Contains("The session's model was closed, so you left the session.", Mine.LastEndReason);
    }

    [Fact]
    public void PanelOpens()
    {
        In(_mine, "BravaVexPanel");
        Assert.Contains("Panel \"BravaVex 1.0.0\" is open", Host.Printed());
    }
}
