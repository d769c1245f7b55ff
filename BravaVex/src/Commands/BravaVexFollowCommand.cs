/*
 * Lists the other people in the chosen session, numbered from 1, and asks for a number. 0 stops
 * following, and any other number follows that person's camera, unless they already follow yours,
 * in which case nothing changes.
 */
using System.Linq;
using BravaVex.Sync;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;

namespace BravaVex.Commands;

/// <summary>
/// Sees through the camera of someone else in the session instead of your own.
/// Picking 0 stops following.
/// </summary>
public class BravaVexFollowCommand : Command
{
    public override string EnglishName => "BravaVexFollow";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        SyncSession? Session = SessionFlows.Pick(doc, mode);
        if (Session is null)
            return Result.Nothing;
        // Sorted by name once, so the numbers printed below and the number typed refer to the same
        // person.
        List<Core.Client.RemoteUser> People = Session.Client.Users
            .OrderBy(U => U.Info.Name).ToList();
        if (People.Count == 0)
        {
            RhinoApp.WriteLine("BravaVex: nobody else is in the session.");
            return Result.Nothing;
        }
        for (int I = 0; I < People.Count; I++)
            RhinoApp.WriteLine($"  {I + 1}. {People[I].Info.Name} ({People[I].Info.Machine})" +
                (Session.FollowsMe(People[I]) ? ", follows you" : ""));

        // The default is 1 while nobody is followed and 0 while someone is, so pressing Enter
        // either starts following the first name or stops.
        int Pick = Session.Following == Guid.Empty ? 1 : 0;
        Result R = RhinoGet.GetInteger("Follow whose view? (0 stops following)", true,
            ref Pick, 0, People.Count);
        if (R != Result.Success)
            return R;

        if (Pick == 0)
        {
            Session.Follow(Guid.Empty);
            RhinoApp.WriteLine("BravaVex: stopped following.");
        }
        else if (Session.FollowsMe(People[Pick - 1]))
        {
            // They see through your camera already.
            RhinoApp.WriteLine($"BravaVex: {People[Pick - 1].Info.Name} follows your view, so you see the same already.");
            return Result.Nothing;
        }
        else
        {
            Session.Follow(People[Pick - 1].Info.ClientId);
            RhinoApp.WriteLine($"BravaVex: following {People[Pick - 1].Info.Name}'s view. Run BravaVexFollow 0 to stop.");
        }
        return Result.Success;
    }
}
