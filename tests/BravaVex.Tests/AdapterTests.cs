/*
 * Round-trip tests for the document adapter and its codecs. Model builds one of every synced
 * record kind: linetype, hatch pattern, nested layers, block, annotation style, objects, a layout
 * with a detail, units and document strings. Snapshot reads every record from one adapter and
 * orders it refs first. Apply feeds the changes to another adapter inside a BeginApply/EndApply
 * bracket. The tests check byte-identical read-back, each codec's encode and decode, deletions
 * that must wait for their dependents, and the rewriting of ids found in text.
 */
using System.Drawing;
using BravaVex.Core.Client;
using BravaVex.Core.Protocol;
using BravaVex.Sync;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BravaVex.Tests;

/// <summary>The document adapter and its codecs, on the stand-in's documents.</summary>
public class AdapterTests
{
    /// <summary>
    /// At is the point's location, checked after each round trip. Eye is the detail's camera
    /// location.
    /// </summary>
    static readonly Point3d At = new(1, 2, 3), Eye = new(5, 5, 50);

    /// <summary>A model holding every kind of record the adapter syncs.</summary>
    static RhinoDoc Model()
    {
        var doc = Host.NewModel();
        var dashed = new Linetype { Name = "Dashed" };
        // Positive lengths are dashes and negative ones are gaps; the linetype codec later reads
        // these back as lengths with a dash flag.
        dashed.SetSegments([2, -1, 0.5, -1]);
        var lt = doc.Linetypes.Add(dashed);
        var line = new HatchLine { Angle = 0.5, BasePoint = new(1, 2), Offset = new(0, 3) };
        line.SetDashes([1, -0.5]);
        var grid = new HatchPattern { Name = "Grid" };
        grid.SetHatchLines([line]);
        var hp = doc.HatchPatterns.Add(grid);
        var walls = doc.Layers.Add(new Layer { Name = "Walls", Color = Color.Red, LinetypeIndex = lt });
        // Inner is a child of Walls, so its full path reads "Walls::Inner" and its record refers
        // to the Walls record.
        var inner = doc.Layers.Add(new Layer { Name = "Inner", ParentLayerId = doc.Layers[walls].Id });
        var door = doc.InstanceDefinitions[doc.InstanceDefinitions.Add("Door", "a door", Point3d.Origin,
            [new PolylineCurve([new(0, 0, 0), new(1, 0, 0)])], [new ObjectAttributes { LayerIndex = walls }])];
        // The arrow block is the door, so the style's record refers to a block record.
        doc.DimStyles.Add(new DimensionStyle { Name = "Arch", Font = Font.FromQuartetProperties("Sans", true, false), ArrowBlockId1 = door.Id }, false);
        var point = new ObjectAttributes { LayerIndex = inner, Name = "P" };
        // The block's id goes into user text, so applying into another model must rewrite it to
        // that model's own id for the block.
        point.SetUserString("door", door.Id.ToString());
        doc.Objects.Add(new Rhino.Geometry.Point(At), point);
        doc.Objects.Add(new PolylineCurve([new(0, 0, 0), new(5, 0, 0)]),
            new() { LayerIndex = walls, LinetypeSource = ObjectLinetypeSource.LinetypeFromObject, LinetypeIndex = lt });
        doc.Objects.Add(new InstanceReferenceGeometry(door.Id, Transform.Translation(new(3, 0, 0))), new() { LayerIndex = walls });
        doc.Objects.Add(new AnnotationBase { DimensionStyleId = doc.DimStyles.FindName("Arch")!.Id }, new());
        doc.Objects.Add(new Hatch { PatternIndex = hp }, new());
        var page = doc.Views.AddPageView("Sheet", 297, 210)!;
        var detail = page.AddDetailView("Plan", new(10, 10), new(110, 80), DefinedViewportProjection.Top)!;
        detail.Viewport.SetCameraLocations(new(5, 5, 0), Eye);
        detail.DetailGeometry!.IsProjectionLocked = true;
        detail.CommitChanges();
        // A page-space point on the layout's main viewport, so the layout has an object on it and
        // its deletion must wait.
        doc.Objects.Add(new Rhino.Geometry.Point(new(20, 20, 0)), new() { Space = ActiveSpace.PageSpace, ViewportId = page.MainViewport.Id });
        doc.AdjustModelUnitSystem(UnitSystem.Meters, false);
        doc.ModelAbsoluteTolerance = 0.005;
        doc.Strings.SetString("client", "Acme");
        return doc;
    }

    /// <summary>Every record of the document as a change, refs first, as a session's snapshot comes.</summary>
    static List<Change> Snapshot(RhinoDocAdapter from) => Ordering.RefsFirst(
        from.EnumerateKeys().Select(k => (k, r: from.Read(k)!)).Select(x => new Change { Key = x.k, Payload = x.r.Payload, Refs = x.r.Refs }).ToList(),
        c => c.Key, c => c.Refs);

    /// <summary>
    /// ToArray forces the lazy Select to run inside the bracket, and finally makes sure EndApply
    /// runs even when an Apply throws.
    /// </summary>
    static ApplyResult[] Apply(RhinoDocAdapter to, IEnumerable<Change> changes)
    {
        to.BeginApply();
        try { return changes.Select(to.Apply).ToArray(); }
        finally { to.EndApply(); }
    }

    /// <summary>
    /// Single throws unless the model has exactly one page with exactly one detail.
    /// </summary>
    static DetailViewObject Detail(RhinoDoc doc) => doc.Views.GetPageViews().Single().GetDetailViews().Single();

    [Fact]
    public void EveryRecordReadFromOneModelAndAppliedToAnotherMakesThemMatch()
    {
        var a = new RhinoDocAdapter(Model(), false);
        var b = new RhinoDocAdapter(Host.NewModel(), true);
        var snapshot = Snapshot(a);
        // Distinct().Order() sorts the kinds by enum value, so the expected list follows that sort
        // order, not the order of the snapshot.
        Assert.Equal(
            [RecordKind.DocumentSettings, RecordKind.Layer, RecordKind.BlockDefinition, RecordKind.Object, RecordKind.Layout,
             RecordKind.AnnotationStyle, RecordKind.Linetype, RecordKind.HatchPattern],
            snapshot.Select(c => c.Key.Kind).Distinct().Order());
        // Every change applies at once, because refs-first order puts each referenced record ahead
        // of the records that refer to it.
        Assert.All(Apply(b, snapshot), r => Assert.Equal(ApplyResult.Applied, r));

        // B lists the same records, no more, and reads each one back as A sent it.
        Assert.Equal(snapshot.Select(c => c.Key).ToHashSet(), b.EnumerateKeys().ToHashSet());
        // Payloads must match byte for byte and refs must match, so the target adapter's encoding
        // of what it built equals the source's.
        foreach (var c in snapshot)
        {
            var back = b.Read(c.Key)!;
            Assert.True(c.Payload.AsSpan().SequenceEqual(back.Payload), $"{c.Key} reads back otherwise");
            Assert.Equal(c.Refs, back.Refs);
        }

        var doc = b.Document;
        // "Default" comes from the new model itself; the synced layers follow it.
        Assert.Equal(["Default", "Walls", "Walls::Inner"], doc.Layers.Where(l => !l.IsDeleted).Select(l => l.FullPath));
        var point = doc.Objects.GetObjectList(new()).Single(o => o.Attributes.Name == "P");
        Assert.Equal(At, ((Rhino.Geometry.Point)point.Geometry!).Location);
        Assert.Equal("Walls::Inner", doc.Layers[point.Attributes.LayerIndex].FullPath);
        // An id in user text names the block by this model's own id.
        Assert.Equal(doc.InstanceDefinitions.Find("Door")!.Id.ToString(), point.Attributes.GetUserString("door"));
        // The detail keeps its camera and its locked projection across the round trip.
        var detail = Detail(doc);
        Assert.Equal("Sheet", doc.Views.GetPageViews().Single().PageName);
        Assert.Equal(Eye, detail.Viewport.CameraLocation);
        Assert.True(detail.DetailGeometry!.IsProjectionLocked);
        // Units and tolerance arrive through the DocumentSettings record.
        Assert.Equal((UnitSystem.Meters, 0.005), (doc.ModelUnitSystem, doc.ModelAbsoluteTolerance));
        Assert.Equal(("client", "Acme"), (doc.Strings.GetKey(0), doc.Strings.GetValue(0)));
        a.Dispose();
        b.Dispose();
    }

    [Fact]
    public void CodecsDecodeWhatTheyEncode()
    {
        var doc = Model();
        var ids = new RhinoDocAdapter(doc, false);
        var plugIn = Guid.NewGuid();
        // One hundred repeats including a non-ASCII check mark, so the codec is tried with longer,
        // multi-byte UTF-8 text.
        var text = string.Concat(Enumerable.Repeat("recipe \u2713 ", 100));
        Assert.Equal(new PayloadCodec.PlugInData(plugIn, "Recipes", text),
            PayloadCodec.DecodePlugInData(PayloadCodec.EncodePlugInData(plugIn, "Recipes", text)));

        var source = doc.Objects.GetObjectList(new()).Single(o => o.Attributes.Name == "P");
        // The adapter is passed as the id source for encoding. The ! asserts that the object and
        // its decoding are not null.
        var point = PayloadCodec.DecodeObject(PayloadCodec.EncodeObject(source, doc, ids)!)!;
        Assert.Equal(At, ((Rhino.Geometry.Point)point.Geometry).Location);
        Assert.Equal(("P", doc.Layers[source.Attributes.LayerIndex].Id), (point.Name, point.LayerId));
        Assert.Equal([new("door", source.Attributes.GetUserString("door")!)], point.UserStrings);
        var detail = PayloadCodec.DecodeObject(PayloadCodec.EncodeObject(Detail(doc), doc, ids)!)!;
        var page = doc.Views.GetPageViews().Single();
        // A detail encodes as an object whose LayoutId is the page's main viewport id and whose
        // detail data equals that read from the model.
        Assert.Equal((page.MainViewport.Id, PayloadCodec.DetailData.Of(Detail(doc))), (detail.LayoutId, detail.Detail));
        // Paper of 297 by 210 in millimetres, with the fourth field 0, as the fixture's page was
        // made.
        Assert.Equal(new PayloadCodec.LayoutData("Sheet", 297, 210, 0, UnitSystem.Millimeters),
            PayloadCodec.DecodeLayout(PayloadCodec.EncodeLayout(page, doc)));

        var walls = doc.Layers.Single(l => l.Name == "Walls");
        // The name and parent are given to the encoder, so a parent of Guid.Empty decodes as Empty
        // and the layer is taken as top-level.
        var layer = PayloadCodec.DecodeLayer(PayloadCodec.EncodeLayer(walls, "Walls", Guid.Empty, doc)!)!;
        Assert.Equal(("Walls", Guid.Empty, Color.Red.ToArgb(), "Dashed"), (layer.Name, layer.ParentId, layer.Color, layer.LinetypeName));
        // The host's own user text on a layer isn't sent, so it is kept when a layer arrives.
        walls.SetUserString("$own$", "kept");
        PayloadCodec.ApplyLayer(layer, walls, doc);
        Assert.Equal("kept", walls.GetUserString("$own$"));
        var door = doc.InstanceDefinitions.Find("Door")!;
        var block = PayloadCodec.DecodeBlock(PayloadCodec.EncodeBlock(door, "Door", doc, ids)!)!;
        // A block member keeps the id of its layer, so a block's record refers to layer records.
        Assert.Equal(("Door", "a door", walls.Id), (block.Name, block.Description, block.Members.Single().LayerId));
        Assert.Equal(PayloadCodec.GeometryJson(door.GetObjects().Single().Geometry!), block.Members[0].GeometryJson);

        var linetype = StyleCodec.DecodeLinetype(StyleCodec.EncodeLinetype(doc.Linetypes.FindName("Dashed")!))!;
        // Each segment decodes to its absolute length plus a dash flag: 2 becomes (2, true) and -1
        // becomes (1, false).
        Assert.Equal([(2, true), (1, false), (0.5, true), (1, false)], linetype.Segments);
        var hatch = StyleCodec.DecodeHatchPattern(StyleCodec.EncodeHatchPattern(doc.HatchPatterns.FindName("Grid")!))!.Lines.Single();
        Assert.Equal((0.5, 1, 2, 0, 3), (hatch.Angle, hatch.BasePoint.X, hatch.BasePoint.Y, hatch.Offset.X, hatch.Offset.Y));
        // Hatch dashes stay signed, unlike linetype segments.
        Assert.Equal([1, -0.5], hatch.Dashes);
        var style = StyleCodec.DecodeAnnotationStyle(StyleCodec.EncodeAnnotationStyle(doc.DimStyles.FindName("Arch")!, ids))!;
        Assert.Equal(("Arch", "Sans", true, false), (style.Name, style.FontName, style.Bold, style.Italic));
        // Three arrow-block slots are encoded; only the first was set, so the other two are Empty.
        Assert.Equal([door.Id, Guid.Empty, Guid.Empty], style.ArrowBlocks);
        ids.Dispose();
    }

    [Fact]
    public void ADeletionTheModelCannotDoYetIsDeferredAndGoesThroughWhenAppliedAgain()
    {
        var a = new RhinoDocAdapter(Model(), false);
        var b = new RhinoDocAdapter(Host.NewModel(), true);
        var snapshot = Snapshot(a);
        Apply(b, snapshot);
        // A page with objects on it, a block with an instance.
        Change[] held = [.. snapshot.Where(c => c.Key.Kind is RecordKind.Layout or RecordKind.BlockDefinition).Select(c => Change.Tombstone(c.Key))];
        // Both answer DeferredRetry and nothing is removed: the page is still listed and the
        // second held record still reads.
        Assert.Equal([ApplyResult.DeferredRetry, ApplyResult.DeferredRetry], Apply(b, held));
        Assert.Single(b.Document.Views.GetPageViews());
        Assert.NotNull(b.Read(held[1].Key));

        // Deleting every object removes what blocked both deletions.
        Apply(b, snapshot.Where(c => c.Key.Kind == RecordKind.Object).Select(c => Change.Tombstone(c.Key)));
        // Applying the same tombstones again now succeeds, and both records read as gone.
        Assert.Equal([ApplyResult.Applied, ApplyResult.Applied], Apply(b, held));
        Assert.Empty(b.Document.Views.GetPageViews());
        Assert.All(held, c => Assert.Null(b.Read(c.Key)));

        // A layer deleted here reads as gone, and the session deleting it too is done at once.
        var inner = snapshot.Single(c => c.Key.Kind == RecordKind.Layer && PayloadCodec.DecodeLayer(c.Payload)!.Name == "Inner").Key;
        // A layer deleted in the model itself reads as null through the adapter, so the session's
        // tombstone for it has nothing left to do and answers Applied.
        Assert.True(b.Document.Layers.Delete(b.Document.Layers.Single(l => l.Name == "Inner").Index, true));
        Assert.Null(b.Read(inner));
        Assert.Equal([ApplyResult.Applied], Apply(b, [Change.Tombstone(inner)]));
        a.Dispose();
        b.Dispose();
    }

    [Fact]
    public void IdTextRewritesOnlyTheIdsTheMapAnswers()
    {
        Guid door = Guid.NewGuid(), wall = Guid.NewGuid(), local = Guid.NewGuid();
        // The door id appears twice, once quoted in lowercase and once in uppercase without
        // quotes. The wall id is one the map leaves alone, and "12-34" only looks a little like an
        // id.
        var text = $"{{\"door\":\"{door}\",\"wall\":\"{wall}\",\"again\":[{door.ToString().ToUpperInvariant()}]}} 12-34";
        // Both forms of the door id become the local id, written in lowercase. The wall id stays,
        // because the map answers null for it, and the rest of the text is kept character for
        // character.
        Assert.Equal($"{{\"door\":\"{local}\",\"wall\":\"{wall}\",\"again\":[{local}]}} 12-34",
            IdText.Translate(text, id => id == door ? local : null));
    }
}
