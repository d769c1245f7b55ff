/*
 * Wraps another plug-in's offered dictionary of delegates so sync code can read, apply and watch
 * that plug-in's per-object text by Guid without referencing its types. FindAll walks a fixed list
 * of partner ids, looks each up in Rhino, and keeps only those whose plug-in object is a
 * dictionary carrying a matching contract number. A version mismatch or an exception becomes a
 * notice instead of a thrown error. Each link's methods forward directly to the captured
 * delegates, and Connect and Disconnect share the partner's single "Connect" delegate.
 */
using BravaVex.Core;
using Rhino;
using Rhino.PlugIns;

namespace BravaVex.Sync;

// The link to a plug-in that keeps related data in the .3dm. BravaVex writes no partner-specific code: each one offers a
// dictionary of callbacks.
//
// Contract version the partner's dictionary must carry; BravaVex syncs only its own. A dictionary without the number
// is not linked.
internal sealed class PlugInLink
{
    public const int Contract = 1;

    private readonly Func<RhinoDoc, IEnumerable<Guid>> _keys;
    private readonly Func<RhinoDoc, Guid, string> _read;
    private readonly Func<RhinoDoc, Guid, string, bool> _apply;
    private readonly Action<RhinoDoc> _beginApply;
    private readonly Action<RhinoDoc> _endApply;
    private readonly Func<RhinoDoc, IEnumerable<Guid>> _held;
    private readonly Func<RhinoDoc, Guid, string>? _describe;
    private readonly Action<RhinoDoc, IDictionary<string, object?>?> _connect;

    private PlugInLink(Guid id, IDictionary<string, object?> offer)
    {
        Id = id;
        // A missing or non-string "Name" falls back to "a plug-in", so notices always have a name
        // to show.
        Name = offer.TryGetValue("Name", out var n) && n is string s ? s : "a plug-in";
        // Get throws for a missing or mistyped required entry; FindAll catches that and reports
        // it, so one bad entry drops the whole link.
        _keys = Get<Func<RhinoDoc, IEnumerable<Guid>>>(offer, "Keys");
        _read = Get<Func<RhinoDoc, Guid, string>>(offer, "Read");
        _apply = Get<Func<RhinoDoc, Guid, string, bool>>(offer, "Apply");
        _beginApply = Get<Action<RhinoDoc>>(offer, "BeginApply");
        _endApply = Get<Action<RhinoDoc>>(offer, "EndApply");
        _held = Get<Func<RhinoDoc, IEnumerable<Guid>>>(offer, "Held");
        // "Describe" is the only optional entry: if it is missing or has another delegate type,
        // the field stays null instead of throwing.
        _describe = offer.TryGetValue("Describe", out var d) ? d as Func<RhinoDoc, Guid, string> : null;
        _connect = Get<Action<RhinoDoc, IDictionary<string, object?>?>>(offer, "Connect");
    }

    public Guid Id { get; }
    public string Name { get; }

    /// <summary>
    /// The check needs the exact delegate type: for example, a Func&lt;RhinoDoc, Guid, object&gt;
    /// offered as "Read" fails the `is` test.
    /// </summary>
    private static T Get<T>(IDictionary<string, object?> offer, string name) where T : class
        => offer.TryGetValue(name, out var v) && v is T t ? t : throw new InvalidOperationException($"\"{name}\" is missing or not a {typeof(T).Name}");

    private static readonly (Guid Id, string Name)[] Partners = new (Guid Id, string Name)[0];

    public static List<PlugInLink> FindAll(Action<string> notice)
    {
        var links = new List<PlugInLink>();
        foreach (var (id, name) in Partners)
        {
            try
            {
                var plugIn = PlugIn.Find(id);
                if (plugIn is null)
                    continue;
                // Plug-ins that are not found, offer no dictionary, or lack an integer contract
                // entry are skipped silently; only a wrong number produces a notice.
                if (plugIn.GetPlugInObject() is not IDictionary<string, object?> offer || !offer.TryGetValue("FoRhinoSync.Contract", out var v) || v is not int version)
                    continue;
                if (version != Contract)
                {
                    notice($"{name}'s data isn't synced: it offers version {version} of the link and this BravaVex knows {Contract}. Install the versions released together.");
                    continue;
                }
                links.Add(new PlugInLink(id, offer));
            }
            catch (Exception e)
            {
                notice($"{name}'s data isn't synced ({e.Message}).");
            }
        }
        return links;
    }

    public IEnumerable<Guid> Keys(RhinoDoc doc) => _keys(doc);
    public string Read(RhinoDoc doc, Guid id) => _read(doc, id);
    public bool Apply(RhinoDoc doc, Guid id, string text) => _apply(doc, id, text);
    public void BeginApply(RhinoDoc doc) => _beginApply(doc);
    public void EndApply(RhinoDoc doc) => _endApply(doc);
    public IEnumerable<Guid> Held(RhinoDoc doc) => _held(doc);
    /// <summary>
    /// Returns null when the partner offered no usable Describe.
    /// </summary>
    public string? Describe(RhinoDoc doc, Guid id) => _describe?.Invoke(doc, id);
    /// <summary>
    /// The partner receives the callbacks under the keys "Changed" and "HolderOf".
    /// </summary>
    public void Connect(RhinoDoc doc, Action<Guid> changed, Func<Guid,string> holderOf)
        => _connect(doc, new Dictionary<string, object?> { ["Changed"] = changed, ["HolderOf"] = holderOf });
    /// <summary>
    /// Detaching passes null to the same delegate instead of using a separate entry.
    /// </summary>
    public void Disconnect(RhinoDoc doc) => _connect(doc, null);
}
