/*
 * Turns Rhino objects, block definitions, layers, page layouts, document settings and plug-in data
 * into versioned binary payloads, and turns payloads back into plain data or applies them to a
 * document. Each payload starts with a format byte, and each decoder returns null (or false) when
 * that byte doesn't match. Writers and readers are paired and must read fields in exactly the
 * order they were written. Object and block payloads share one member layout
 * (WriteMember/ReadMember), which sends layer, layout and block ids and user text through
 * ISessionIds on the way out. On the way in, ApplyAttributes and FitToDocument map names back to
 * indices in the receiving document.
 */
using System.Buffers;
using System.Collections.Specialized;
using System.Drawing;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using BravaVex.Core.Protocol;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace BravaVex.Sync;

/// <summary>
/// Encode/decode of rhino payloads, and applying them to user documents.
/// Local read/write only.
/// </summary>
internal static class PayloadCodec
{
	/// <summary>
	/// Turns off render and analysis mesh output by reflection, and only when the running
	/// SerializationOptions has a writable bool property of that name, so the same code runs
	/// whether or not those properties exist.
	/// </summary>
	static SerializationOptions CreateGeometryOptions()
	{
		SerializationOptions options = new SerializationOptions
		{
			RhinoVersion = 8,
			WriteUserData = true
		};
		foreach (string name in new[] { "WriteRenderMeshes", "WriteAnalysisMeshes" })
		{
			PropertyInfo? property = typeof(SerializationOptions).GetProperty(name);
			if (property is
			      { CanWrite: true, PropertyType: not null } &&
			      property.PropertyType == typeof(bool))
				property.SetValue(options, false);
		}

		return options;
	}

	/// <summary>
	/// Built once and shared by every GeometryJson call, so all geometry is serialized with the
	/// same settings.
	/// </summary>
	static readonly SerializationOptions s_geometryOptions = CreateGeometryOptions();

	/// <summary>
	/// A detail view's camera, rounded so that two reads of an unchanged viewport give equal
	/// records.
	/// </summary>
	public sealed record DetailData(
		bool Perspective, Point3d Location, Point3d Target, Vector3d Up, double LensLength,
		double Left, double Right, double Bottom, double Top, Guid DisplayModeId, bool Locked)
	{
		/// <summary>
		/// The viewport's projection not the xform to clip space, which is the
		/// ratio-dependent derived product.
		/// </summary>
		public static DetailData Of(DetailViewObject detail)
		{
			// Frustum bounds are read only for parallel projections; a perspective view keeps them
			// at 0, and a parallel view keeps lens length at 0, so fields that don't apply never
			// differ.
			RhinoViewport vp = detail.Viewport;
			double left = 0, right = 0, bottom = 0, top = 0;
			if (!vp.IsPerspectiveProjection)
				vp.GetFrustum(out left, out right, out bottom, out top, out _, out _);

			return new DetailData(vp.IsPerspectiveProjection, Round(vp.CameraLocation), Round(vp.CameraTarget),
			                      RoundDirection(vp.CameraUp), vp.IsPerspectiveProjection ? Round(vp.Camera35mmLensLength) : 0,
			                      Round(left), Round(right), Round(bottom), Round(top),
			                      vp.DisplayMode?.Id ?? Guid.Empty, detail.DetailGeometry?.IsProjectionLocked == true);
		}

		/// <summary>
		/// Rounds to the given digits and folds -0.0 into 0.0, so that, for example, -0.0000001
		/// becomes 0 rather than -0 and compares and encodes the same as a true zero.
		/// </summary>
		static double Round(double x, int digits = 6)
		{
			double r = Math.Round(x, digits);

			return r == 0 ? 0.0 : r;
		}

		static Point3d Round(Point3d p) => new Point3d(Round(p.X), Round(p.Y), Round(p.Z));

		/// <summary>
		/// The up vector is made unit length before rounding, so only its direction counts, and it
		/// gets 9 digits where points get 6.
		/// </summary>
		static Vector3d RoundDirection(Vector3d v)
		{
			v.Unitize();
			return new Vector3d(Round(v.X, 9), Round(v.Y, 9), Round(v.Z, 9));
		}
	}

	/// <summary>
	/// One decoded object or block member; color sources, plot sources and linetype source are the
	/// raw enum integers, and colors are packed ARGB.
	/// </summary>
	public sealed class ObjectData
	{
		public required string GeometryJson { get; init; }
		public required GeometryBase Geometry { get; init; }
		public Guid LayerId { get; init; }
		public int ColorSource { get; init; }
		public int Color { get; init; }
		public int PlotColorSource { get; init; }
		public int PlotColor { get; init; }
		public int PlotWeightSource { get; init; }
		public double PlotWeight { get; init; }
		public int LinetypeSource { get; init; }
		public string Name { get; init; } = "";
		public string LinetypeName { get; init; } = "";

		public List<KeyValuePair<string, string>> UserStrings { get; init; } =
			new List<KeyValuePair<string, string>>();

		public string BlockName { get; init; } = "";
		public string DimStyleName { get; init; } = "";
		public string HatchPatternName { get; init; } = "";

		/// <summary>Where the object lives; <see cref="Guid.Empty"/> is the model space.</summary>
		public Guid LayoutId { get; set; }

		public DetailData? Detail { get; set; }
	}

	/// <summary>
	/// Maps local ids and text to their session counterparts.
	/// </summary>
	public interface ISessionIds
	{
		/// <summary>
		/// Layer and block are mapped by local index or id to the id used in the session; LayoutOf
		/// maps a page viewport id to its layout.
		/// </summary>
		Guid LayerOf(int layerIndex);

		Guid BlockOf(Guid localDefinitionId);

		Guid LayoutOf(Guid localViewportId);
		/// <summary>
		/// Applied to user string values before they are sent.
		/// </summary>
		string ToSessionText(string text);
	}

	/// <summary>
	/// Object payloads have two formats: 2 means page-space and carries a layout id and optional
	/// detail data after the member fields.
	/// </summary>
	const byte ObjectFormat = 1;
	const byte PageObjectFormat = 2;
	const byte LayoutFormat = 1;
	const byte LayerFormat = 1;
	const byte BlockFormat = 1;
	const byte SettingsFormat = 1;
	const byte PlugInDataFormat = 1;

	/// <summary>
	/// The detail's outline on the page: its axis-aligned bounding rectangle at z = 0.
	/// </summary>
	public static GeometryBase DetailOutline(DetailViewObject detail)
	{
		// Uses the tight bounding box of the detail's geometry and drops z, giving a closed
		// five-point rectangle with the last point equal to the first.
		BoundingBox bbox = detail.Geometry.GetBoundingBox(true);


		return new PolylineCurve(new[]
		{
			new Point3d(bbox.Min.X, bbox.Min.Y, 0), new Point3d(bbox.Max.X, bbox.Min.Y, 0),
			new Point3d(bbox.Max.X, bbox.Max.Y, 0), new Point3d(bbox.Min.X, bbox.Max.Y, 0),
			new Point3d(bbox.Min.X, bbox.Min.Y, 0)
		});
	}

	/// <summary>
	/// Geometry in its own serialized form.
	/// </summary>
	public static string GeometryJson(GeometryBase geometry) => geometry.ToJSON(s_geometryOptions) ?? "";

	/// <summary>
	/// Instance references with their block definition id translated to the session's.
	/// </summary>
	public static GeometryBase ForSession(GeometryBase geometry, ISessionIds ids)
	{
		// Anything other than an instance reference is returned as is, not copied.
		if (geometry is not InstanceReferenceGeometry instance)
			return geometry;

		return new InstanceReferenceGeometry(ids.BlockOf(instance.ParentIdefId), instance.Xform);
	}

	public static byte[]? EncodeObject(RhinoObject obj, RhinoDoc doc, ISessionIds ids, DetailData? view = null)
	{
		// Page-space objects get the longer format; a detail view is sent as its outline rectangle
		// plus its camera, not as its own geometry.
		bool onLayout = obj.Attributes.Space == ActiveSpace.PageSpace;
		DetailViewObject? detail = obj as DetailViewObject;

		using (MemoryStream stream = new MemoryStream())
		{
			using (BinaryWriter w = Wire.CreateWriter(stream))
			{
				w.Write(onLayout ? PageObjectFormat : ObjectFormat);
				// Returns null when the geometry is null or serializes to an empty string, leaving
				// nothing usable in the stream.
				if (!WriteMember(w, detail != null ? DetailOutline(detail) : obj.Geometry, obj.Attributes, doc, ids))
					return null;
				if (onLayout)
				{
					// Which page, and for a detail view its viewport.
					Wire.WriteGuid(w, ids.LayoutOf(obj.Attributes.ViewportId));
					w.Write(detail != null);
					// A caller-supplied camera overrides the one read from the detail.
					if (detail != null) WriteDetail(w, view ?? DetailData.Of(detail));
				}
			}

			return stream.ToArray();
		}
	}

	public static ObjectData? DecodeObject(byte[] payload)
	{
		using (MemoryStream stream = new MemoryStream(payload, false))
		{
			using (BinaryReader r = Wire.CreateReader(stream))
			{
				byte format = r.ReadByte();
				// Both object formats share the member fields; only format 2 has the trailing
				// layout and detail fields.
				if (format is not (ObjectFormat or PageObjectFormat)) return null;
				ObjectData? data = ReadMember(r);
				if (data == null) return null;
				if (format == PageObjectFormat)
				{
					data.LayoutId = Wire.ReadGuid(r);
					if (r.ReadBoolean()) data.Detail = ReadDetail(r);
				}

				return data;
			}
		}
	}

	/// <summary>
	/// Field order here must match the constructor argument order in ReadDetail; the up vector
	/// travels as a point.
	/// </summary>
	static void WriteDetail(BinaryWriter w, DetailData d)
	{
		w.Write(d.Perspective);
		WritePoint(w, d.Location);
		WritePoint(w, d.Target);
		WritePoint(w, new Point3d(d.Up));
		w.Write(d.LensLength);
		w.Write(d.Left);
		w.Write(d.Right);
		w.Write(d.Bottom);
		w.Write(d.Top);
		Wire.WriteGuid(w, d.DisplayModeId);
		w.Write(d.Locked);
	}

	static DetailData ReadDetail(BinaryReader r) => new DetailData(r.ReadBoolean(), ReadPoint(r), ReadPoint(r),
	                                                               new Vector3d(ReadPoint(r)), r.ReadDouble(), r.ReadDouble(),
	                                                               r.ReadDouble(), r.ReadDouble(), r.ReadDouble(),
	                                                               Wire.ReadGuid(r), r.ReadBoolean());

	static void WritePoint(BinaryWriter w, Point3d p)
	{
		w.Write(p.X);
		w.Write(p.Y);
		w.Write(p.Z);
	}

	static Point3d ReadPoint(BinaryReader r) => new Point3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

	/// <summary>
	/// Writes name, width, height, page number and page unit system, in the order DecodeLayout
	/// reads them.
	/// </summary>
	public static byte[] EncodeLayout(RhinoPageView page, RhinoDoc doc)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			using (BinaryWriter w = Wire.CreateWriter(stream))
			{
				w.Write(LayoutFormat);
				w.Write(page.PageName ?? "");
				w.Write(page.PageWidth);
				w.Write(page.PageHeight);
				w.Write(page.PageNumber);
				w.Write((int)doc.PageUnitSystem);
			}

			return stream.ToArray();
		}
	}

	public sealed record LayoutData(
		string Name, double Width, double Height, int PageNumber, UnitSystem PageUnits);

	public static LayoutData? DecodeLayout(byte[] payload)
	{
		using (MemoryStream stream = new MemoryStream(payload, false))
		{
			using (BinaryReader r = Wire.CreateReader(stream))
			{
				if (r.ReadByte() != LayoutFormat) return null;
				return new LayoutData(r.ReadString(), r.ReadDouble(), r.ReadDouble(), r.ReadInt32(),
				                      (UnitSystem)r.ReadInt32());
			}
		}
	}

	/// <summary>The part both an object payload and a block member share.</summary>
	static bool WriteMember(BinaryWriter w, GeometryBase geometry, ObjectAttributes a, RhinoDoc doc, ISessionIds ids)
	{
		// Returning false writes nothing, so the caller can skip the member without breaking the
		// stream.
		if (geometry == null) return false;
		// The JSON is made from the session-mapped copy of an instance reference, while the block
		// name below still comes from the local definition id.
		string json = GeometryJson(ForSession(geometry, ids));
		if (json.Length == 0) return false;

		w.Write(json);
		Wire.WriteGuid(w, ids.LayerOf(a.LayerIndex));
		w.Write(a.Name ?? "");
		w.Write((int)a.ColorSource);
		w.Write(a.ObjectColor.ToArgb());
		w.Write((int)a.PlotColorSource);
		w.Write(a.PlotColor.ToArgb());
		w.Write((int)a.PlotWeightSource);
		w.Write(a.PlotWeight);
		w.Write((int)a.LinetypeSource);
		w.Write(LinetypeName(doc, a.LinetypeIndex));
		WriteUserStrings(w, a.GetUserStrings(), ids.ToSessionText);
		// Block, dimension style and hatch pattern are sent by name so the receiver can find its
		// own match; each is empty when the geometry isn't that kind or no match is found.
		w.Write(geometry is InstanceReferenceGeometry i ? doc.InstanceDefinitions.Find(i.ParentIdefId, true)?.Name ?? "" : "");
		w.Write(geometry is AnnotationBase annotation ? doc.DimStyles.Find(annotation.DimensionStyleId, true)?.Name ?? "" : "");
		w.Write(geometry is Hatch hatch ? doc.HatchPatterns.FindIndex(hatch.PatternIndex)?.Name ?? "" : "");
		return true;
	}

	static ObjectData? ReadMember(BinaryReader r)
	{
		// Every field is read even when the JSON doesn't yield geometry, so the reader ends up
		// after this member and the next block member still lines up.
		string json = r.ReadString();
		GeometryBase? geometry = CommonObject.FromJSON(json) as GeometryBase;
		// A placeholder point fills the required Geometry property so the object can be built; it
		// is discarded by the null check below.
		var data = new ObjectData
		{
			GeometryJson = json, Geometry = geometry ?? new Rhino.Geometry.Point(Point3d.Origin),
			LayerId = Wire.ReadGuid(r), Name = r.ReadString(), ColorSource = r.ReadInt32(),
			Color = r.ReadInt32(), PlotColorSource = r.ReadInt32(), PlotColor = r.ReadInt32(),
			PlotWeightSource = r.ReadInt32(), PlotWeight = r.ReadDouble(),
			LinetypeSource = r.ReadInt32(), LinetypeName = r.ReadString(),
			UserStrings = ReadUserStrings(r), BlockName = r.ReadString(),
			DimStyleName = r.ReadString(), HatchPatternName = r.ReadString()
		};
		return geometry == null ? null : data;
	}

	/// <summary>
	/// The caller supplies the layer index already resolved from the layer id; the linetype is
	/// looked up by name, and an empty name gives -1.
	/// </summary>
	public static void ApplyAttributes(ObjectData data, ObjectAttributes a, RhinoDoc doc, int layerIndex,
	                                   Func<string, string> toLocalText)
	{
		a.LayerIndex = layerIndex;
		a.Name = data.Name;
		a.ColorSource = (ObjectColorSource)data.ColorSource;
		a.ObjectColor = Color.FromArgb(data.Color);
		a.PlotColorSource = (ObjectPlotColorSource)data.PlotColorSource;
		a.PlotColor = Color.FromArgb(data.PlotColor);
		a.PlotWeightSource = (ObjectPlotWeightSource)data.PlotWeightSource;
		a.PlotWeight = data.PlotWeight;
		a.LinetypeSource = (ObjectLinetypeSource)data.LinetypeSource;
		a.LinetypeIndex = FindLinetype(doc, data.LinetypeName);

		// Replace the user strings, keeping Rhino's own.
		var keep = (a.GetUserStrings()?.AllKeys ?? Array.Empty<string?>()).Where(k => k != null && IsRhinosOwn(k))
		                                                                .ToDictionary(k => k!, k => a.GetUserString(k)!);
		a.DeleteAllUserStrings();

		foreach ((string k, string v) in keep)
			a.SetUserString(k, v);
		// Incoming keys of Rhino's own form are ignored, and values pass through toLocalText.
		foreach (KeyValuePair<string, string> pair in data.UserStrings)
			if (!IsRhinosOwn(pair.Key))
				a.SetUserString(pair.Key, toLocalText(pair.Value));
	}

	/// <summary>
	/// The dimension style and hatch pattern are looked up in the document, not carried as attributes.
	/// </summary>
	public static void FitToDocument(ObjectData data, RhinoDoc doc, Guid localStyleId)
	{
		if (data.Geometry is AnnotationBase annotation)
		{
			DimensionStyle? style = localStyleId == Guid.Empty ? null : doc.DimStyles.Find(localStyleId, true);
			style ??= data.DimStyleName.Length > 0 ? doc.DimStyles.FindName(data.DimStyleName) : null;
			style ??= doc.DimStyles.Current;
			annotation.DimensionStyleId = style.Id;
		}

		// A hatch keeps its pattern index when no name was sent or no pattern of that name exists.
		if (data.Geometry is Hatch hatch && data.HatchPatternName.Length > 0 &&
		    doc.HatchPatterns.FindName(data.HatchPatternName) is { } pattern)
			hatch.PatternIndex = pattern.Index;
	}

	/// <summary>
	/// A block definition's members, shipped once rather than on every reference to the block.
	/// </summary>
	public static byte[]? EncodeBlock(InstanceDefinition definition, string name, RhinoDoc doc, ISessionIds ids)
	{
		// The name is passed in instead of taken from the definition, so the caller decides what
		// the block is called in the session.
		using (MemoryStream stream = new MemoryStream())
		{
			using (BinaryWriter w = Wire.CreateWriter(stream))
			{
				w.Write(BlockFormat);
				w.Write(name);
				w.Write(definition.Description ?? "");
				// Members go to a separate buffer first because the count must come before them
				// and is known only after skipped members are left out.
				using (MemoryStream members = new MemoryStream())
				{
					var written = 0;
					using (BinaryWriter m = Wire.CreateWriter(members))
					{
						foreach (RhinoObject child in definition.GetObjects())
							if (WriteMember(m, child.Geometry, child.Attributes, doc, ids))
								written++;
					}

					Wire.WriteCount(w, written);
					// The member bytes are appended raw with no length prefix, so DecodeBlock
					// reads them directly after the count.
					w.Write(members.ToArray());
				}
			}

			return stream.ToArray();
		}
	}

	public sealed class BlockData
	{
		public string Name { get; init; } = "";
		public string Description { get; init; } = "";
		public List<ObjectData> Members { get; init; } = new List<ObjectData>();
	}

	/// <summary>
	/// Members whose geometry can't be rebuilt are read past and dropped, so Members may hold fewer
	/// entries than the count.
	/// </summary>
	public static BlockData? DecodeBlock(byte[] payload)
	{
		using (MemoryStream stream = new MemoryStream(payload, false))
		{
			using (BinaryReader r = Wire.CreateReader(stream))
			{
				if (r.ReadByte() != BlockFormat) return null;
				var data = new BlockData { Name = r.ReadString(), Description = r.ReadString() };
				int count = Wire.ReadCount(r);
				for (var i = 0; i < count; i++)
				{
					ObjectData? m = ReadMember(r);
					if (m != null) data.Members.Add(m);
				}

				return data;
			}
		}
	}

	/// <summary>
	/// The layer's name and parent id come from the caller, already in session terms; user strings
	/// are sent without translation.
	/// </summary>
	public static byte[]? EncodeLayer(Layer layer, string name, Guid parentSessionId, RhinoDoc doc)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			using (BinaryWriter w = Wire.CreateWriter(stream))
			{
				w.Write(LayerFormat);
				w.Write(name);
				Wire.WriteGuid(w, parentSessionId);
				w.Write(layer.Color.ToArgb());
				w.Write(layer.PlotColor.ToArgb());
				w.Write(layer.PlotWeight);
				w.Write(LinetypeName(doc, layer.LinetypeIndex));
				WriteUserStrings(w, layer.GetUserStrings());
			}

			return stream.ToArray();
		}
	}

	public sealed class LayerData
	{
		public string Name { get; init; } = "";
		public Guid ParentId { get; init; }
		public int Color { get; init; }
		public int PlotColor { get; init; }
		public double PlotWeight { get; init; }
		public string LinetypeName { get; init; } = "";
		public List<KeyValuePair<string, string>> UserStrings { get; init; } = new List<KeyValuePair<string, string>>();
	}

	/// <summary>
	/// Reads the fields in the order EncodeLayer wrote them.
	/// </summary>
	public static LayerData? DecodeLayer(byte[] payload)
	{
		using (MemoryStream stream = new MemoryStream(payload, false))
		{
			using (BinaryReader r = Wire.CreateReader(stream))
			{
				if (r.ReadByte() != LayerFormat) return null;
				return new LayerData
				{
					Name = r.ReadString(), ParentId = Wire.ReadGuid(r), Color = r.ReadInt32(),
					PlotColor = r.ReadInt32(), PlotWeight = r.ReadDouble(), LinetypeName = r.ReadString(),
					UserStrings = ReadUserStrings(r)
				};
			}
		}
	}

	/// <summary>
	/// The layer's name and parent aren't touched here.
	/// </summary>
	public static void ApplyLayer(LayerData data, Layer layer, RhinoDoc doc)
	{
		layer.Color = Color.FromArgb(data.Color);
		layer.PlotColor = Color.FromArgb(data.PlotColor);
		layer.PlotWeight = data.PlotWeight;
		layer.LinetypeIndex = FindLinetype(doc, data.LinetypeName);

		// Keys missing from the incoming set are removed, except Rhino's own, which are never sent,
		// and a key is only written when its value differs, so an unchanged layer sees no writes.
		var keep = data.UserStrings.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
		foreach (string? key in layer.GetUserStrings()?.AllKeys ?? Array.Empty<string?>())
			if (key != null && !keep.Contains(key) && !IsRhinosOwn(key))
				layer.SetUserString(key, null!);
		foreach ((string key, string value) in data.UserStrings)
			if (layer.GetUserString(key) != value)
				layer.SetUserString(key, value);
	}

	/// <summary>
	/// Document user text goes out as sorted, ordinal-keyed pairs after the units and the three
	/// tolerances.
	/// </summary>
	public static byte[] EncodeSettings(RhinoDoc doc)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			using (BinaryWriter w = Wire.CreateWriter(stream))
			{
				w.Write(SettingsFormat);
				w.Write((int)doc.ModelUnitSystem);
				w.Write(doc.ModelAbsoluteTolerance);
				w.Write(doc.ModelAngleToleranceRadians);
				w.Write(doc.ModelRelativeTolerance);

				var strings = DocumentUserText(doc);
				Wire.WriteCount(w, strings.Count);
				foreach ((string key, string value) in strings)
				{
					w.Write(key);
					w.Write(value);
				}
			}

			return stream.ToArray();
		}
	}

	public static bool ApplySettings(byte[] payload, RhinoDoc doc)
	{
		using (MemoryStream stream = new MemoryStream(payload, false))
		{
			using (BinaryReader r = Wire.CreateReader(stream))
			{
				// Everything is read before the document is touched, so a payload that ends early
				// throws before any setting changes.
				if (r.ReadByte() != SettingsFormat) return false;
				var unitSystem = (UnitSystem)r.ReadInt32();
				double absoluteTolerance = r.ReadDouble(), angleTolerance = r.ReadDouble(), relativeTolerance = r.ReadDouble();

				var incoming = new SortedDictionary<string, string>(StringComparer.Ordinal);
				int count = Wire.ReadCount(r);
				for (var i = 0; i < count; i++)
					incoming[r.ReadString()] = r.ReadString();

				// Each setting is written only when it differs; the unit system is changed without
				// scaling existing geometry.
				if (doc.ModelUnitSystem != unitSystem)
					doc.AdjustModelUnitSystem(unitSystem, false);
				if (doc.ModelAbsoluteTolerance != absoluteTolerance)
					doc.ModelAbsoluteTolerance = absoluteTolerance;
				if (doc.ModelAngleToleranceRadians != angleTolerance)
					doc.ModelAngleToleranceRadians = angleTolerance;

				if (doc.ModelRelativeTolerance != relativeTolerance)
					doc.ModelRelativeTolerance = relativeTolerance;


				// Keys absent from the payload are deleted, then new or changed values are set;
				// keys outside DocumentUserText's filter are left alone.
				var current = DocumentUserText(doc);

				foreach (string key in current.Keys)
					if (!incoming.ContainsKey(key))
						doc.Strings.Delete(key);

				foreach ((string key, string value) in incoming)
					if (!current.TryGetValue(key, out string? existing) || existing != value)
						doc.Strings.SetString(key, value);

				return true;
			}
		}
	}

	/// <summary>
	/// Collects document user text, skipping empty keys and any key containing a backslash; later
	/// entries with the same key overwrite earlier ones.
	/// </summary>
	static SortedDictionary<string, string> DocumentUserText(RhinoDoc doc)
	{
		var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
		for (var i = 0; i < doc.Strings.Count; i++)
		{
			string key = doc.Strings.GetKey(i);
			if (!string.IsNullOrEmpty(key) && !key.Contains('\\'))
				dict[key] = doc.Strings.GetValue(i) ?? "";
		}

		return dict;
	}

	public sealed record PlugInData(Guid PlugInId, string PlugInName, string Text);

	/// <summary>
	/// A plug-in's serialized document data, carried as is and Brotli-compressed.
	/// </summary>
	public static byte[] EncodePlugInData(Guid plugInId, string plugInName, string text)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			using (BinaryWriter w = Wire.CreateWriter(stream))
			{
				w.Write(PlugInDataFormat);
				Wire.WriteGuid(w, plugInId);
				w.Write(plugInName);
				Wire.WriteBlob(w, Pack(text));
			}

			return stream.ToArray();
		}
	}

	public static PlugInData? DecodePlugInData(byte[] payload)
	{
		using (MemoryStream stream = new MemoryStream(payload, false))
		{
			using (BinaryReader r = Wire.CreateReader(stream))
			{
				if (r.ReadByte() != PlugInDataFormat) return null;
				return new PlugInData(Wire.ReadGuid(r), r.ReadString(), Unpack(Wire.ReadBlob(r)));
			}
		}
	}

	/// <summary>
	/// The buffer is sized to Brotli's worst case for the input, so one final-block Compress call
	/// can finish; anything other than Done is raised as an exception. The result is trimmed to the
	/// bytes written.
	/// </summary>
	static byte[] Pack(string text)
	{
		byte[] source = Wire.Utf8.GetBytes(text);
		var destination = new byte[BrotliEncoder.GetMaxCompressedLength(source.Length)];
		using (var encoder = new BrotliEncoder(quality: 5, window: 22))
		{
			OperationStatus status =
				encoder.Compress(source, destination, out _, out int written, isFinalBlock: true);
			if (status != OperationStatus.Done)
				throw new InvalidOperationException("The plug-in data couldn't be compressed.");
			return destination[..written];
		}
	}

	/// <summary>
	/// Decompresses the whole blob and decodes it with the same UTF-8 encoding Pack used.
	/// </summary>
	static string Unpack(byte[] packed)
	{
		using (var stream = new BrotliStream(new MemoryStream(packed), CompressionMode.Decompress))
		using (var reader = new StreamReader(stream, Wire.Utf8))
			return reader.ReadToEnd();
	}

	/// <summary>
	/// A negative index or a missing linetype gives an empty name, which FindLinetype turns back
	/// into -1.
	/// </summary>
	static string LinetypeName(RhinoDoc doc, int index) =>
		index < 0 ? "" : doc.Linetypes.FindIndex(index)?.Name ?? "";

	static int FindLinetype(RhinoDoc doc, string name) => name.Length == 0 ? -1 : doc.Linetypes.Find(name);

	/// <summary>
	/// User text keys starting and ending with `$` are Rhino's own.
	/// </summary>
	static bool IsRhinosOwn(string key) => key.Length > 2 && key[0] == '$' && key[^1] == '$';

	/// <summary>
	/// Rhino's own keys are left out, and translate, when given, changes values only, never keys.
	/// </summary>
	static void WriteUserStrings(BinaryWriter w, NameValueCollection? strings, Func<string, string>? translate = null)
	{
		var pairs = new List<KeyValuePair<string, string>>();
		if (strings != null)
			foreach (string? key in strings.AllKeys)
				if (key != null && !IsRhinosOwn(key))
					pairs.Add(new KeyValuePair<string, string>(key, translate is not null ? translate(strings[key] ?? "") : (strings[key] ?? "")));

		// Ordinal, not culture.
		pairs.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
		Wire.WriteCount(w, pairs.Count);
		foreach ((string key, string value) in pairs)
		{
			w.Write(key);
			w.Write(value);
		}
	}

	/// <summary>
	/// Pairs come back in the order they were written, with no filtering and no translation.
	/// </summary>
	static List<KeyValuePair<string, string>> ReadUserStrings(BinaryReader r)
	{
		int count = Wire.ReadCount(r);
		var pairs = new List<KeyValuePair<string, string>>(count);
		for (var i = 0; i < count; i++)
			pairs.Add(new KeyValuePair<string, string>(r.ReadString(), r.ReadString()));
		return pairs;
	}
}
