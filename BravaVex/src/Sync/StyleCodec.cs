using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using BravaVex.Core.Protocol;
using Rhino.DocObjects;
using Rhino.Geometry;
using Font = Rhino.DocObjects.Font;

namespace BravaVex.Sync;

/// <summary>
/// Encodes and applies dimension styles, linetypes and hatch patterns. A style's settings
/// are read by reflection, in a self-describing encoding: every public, settable value
/// property the class has, by name, sorted by name. A setting the receiver's class lacks
/// (or has with another type) is dropped on the receiver's side.
/// <para>
/// Write side: properties that throw are skipped, as are types other than the supported
/// scalar ones, obsolete properties, and every property on <see cref="NotSettings"/>
/// (<c>Name</c> rides the record, the ids are identity, the font and the arrow blocks
/// move on their own).
/// </para>
/// </summary>
internal static class StyleCodec
{
    /// <summary>
    /// A style as it moves: name and settings; for a dimension style the font and the two
    /// arrow blocks and the leader one, by session id; for a linetype its segments; for a
    /// hatch pattern its lines.
    /// </summary>
    public sealed class StyleData
    {
        /// <summary>
        /// Bold and Italic, with FontName, rebuild the font from its quartet; they are read only
        /// for dimension styles.
        /// </summary>
        public bool Bold { get; init; }
        public bool Italic { get; init; }
        public string Name { get; init; } = "";
        public List<(string Name, char Tag, object Value)> Settings { get; init; } = new();
        public string FontName { get; init; } = "";
        /// <summary>
        /// Three slots in first, second, leader order; Guid.Empty means no block.
        /// </summary>
        public Guid[] ArrowBlocks { get; init; } = new Guid[3];
        public List<(double Length, bool IsDash)> Segments { get; init; } = new();
        public List<HatchLineData> Lines { get; init; } = new();
    }

    /// <summary>
    /// Dashes keep the pattern's own values and signs, one per dash.
    /// </summary>
    public sealed record HatchLineData(double Angle, Point2d BasePoint, Vector2d Offset, double[] Dashes);

    /// <summary>
    /// Each payload starts with its format byte; a decoder returns null on any other value instead
    /// of reading past it.
    /// </summary>
    private const byte AnnotationStyleFormat = 1;
    private const byte LinetypeFormat = 1;
    private const byte HatchPatternFormat = 1;

    /// <summary>
    /// Properties that never move as settings, one list for every class (a name that
    /// doesn't match a property on the style in hand is ignored).
    /// </summary>
    private static readonly HashSet<string> NotSettings = new(StringComparer.Ordinal)
    {
        "Name", "Id", "Index", "IsDeleted", "IsReference", "IsChild", "ParentId", "LinetypeIndex", "IsModified",
        "ArrowBlockId1", "ArrowBlockId2", "LeaderArrowBlockId",
        "Font",
    };

    /// <summary>
    /// Field order is the wire order: format, name, settings, font quartet, bold, italic, then
    /// three arrow blocks; DecodeAnnotationStyle reads in exactly this order.
    /// </summary>
    public static byte[] EncodeAnnotationStyle(DimensionStyle style, PayloadCodec.ISessionIds ids)
    {
        using var stream = new MemoryStream();
        using (var writer = Wire.CreateWriter(stream))
        {
            writer.Write(AnnotationStyleFormat);
            writer.Write(style.Name ?? "");
            WriteSettings(writer, style);
            var font = style.Font;
            writer.Write(font?.QuartetName ?? "");
            writer.Write(font?.Bold ?? false);
            writer.Write(font?.Italic ?? false);
            foreach (var block in ArrowBlocks(style))
                Wire.WriteGuid(writer, block == Guid.Empty ? Guid.Empty : ids.BlockOf(block));
        }
        return stream.ToArray();
    }

    /// <summary>The three arrow-block ids, in first/second/leader order.</summary>
    public static Guid[] ArrowBlocks(DimensionStyle style) =>
        new[] { style.ArrowBlockId1, style.ArrowBlockId2, style.LeaderArrowBlockId };

    public static StyleData? DecodeAnnotationStyle(byte[] payload)
    {
        using var stream = new MemoryStream(payload, false);
        using var reader = Wire.CreateReader(stream);
        if (reader.ReadByte() != AnnotationStyleFormat) return null;
        return new StyleData
        {
            Name = reader.ReadString(),
            Settings = ReadSettings(reader),
            FontName = reader.ReadString(), Bold = reader.ReadBoolean(), Italic = reader.ReadBoolean(),
            ArrowBlocks = new[] { Wire.ReadGuid(reader), Wire.ReadGuid(reader), Wire.ReadGuid(reader) },
        };
    }

    /// <summary>Applies a decoded dimension style; block ids come back through <paramref name="blockToLocal"/>.</summary>
    public static void ApplyAnnotationStyle(StyleData data, DimensionStyle style, Func<Guid, Guid> blockToLocal)
    {
        // Empty maps back to Empty without asking blockToLocal, matching how encoding wrote it.
        Guid Local(Guid sessionId) => sessionId == Guid.Empty ? Guid.Empty : blockToLocal(sessionId);
        ApplySettings(data, style);
        // An empty font name, or a quartet this machine can't resolve, keeps the style's current
        // font.
        if (data.FontName.Length > 0 &&
            Font.FromQuartetProperties(data.FontName, data.Bold, data.Italic) is { } font)
            style.Font = font;
        style.ArrowBlockId1 = Local(data.ArrowBlocks[0]);
        style.ArrowBlockId2 = Local(data.ArrowBlocks[1]);
        style.LeaderArrowBlockId = Local(data.ArrowBlocks[2]);
    }

    public static byte[] EncodeLinetype(Linetype linetype)
    {
        using var stream = new MemoryStream();
        using (var writer = Wire.CreateWriter(stream))
        {
            writer.Write(LinetypeFormat);
            writer.Write(linetype.Name ?? "");
            WriteSettings(writer, linetype);
            var count = linetype.SegmentCount;
            // Each segment is written as a length plus a dash flag, so the count is written first
            // for the reader to know how many pairs follow.
            Wire.WriteCount(writer, count);
            for (var i = 0; i < count; i++)
            {
                linetype.GetSegment(i, out var length, out var isDash);
                writer.Write(length);
                writer.Write(isDash);
            }
        }
        return stream.ToArray();
    }

    public static StyleData? DecodeLinetype(byte[] payload)
    {
        using var stream = new MemoryStream(payload, false);
        using var reader = Wire.CreateReader(stream);
        if (reader.ReadByte() != LinetypeFormat) return null;
        var data = new StyleData { Name = reader.ReadString(), Settings = ReadSettings(reader) };
        var segments = Wire.ReadCount(reader);
        for (var i = 0; i < segments; i++) data.Segments.Add((reader.ReadDouble(), reader.ReadBoolean()));
        return data;
    }

    public static void ApplyLinetype(StyleData data, Linetype linetype)
    {
        // SetSegments takes signed lengths, positive for a dash and negative for a gap: (2, dash),
        // (1, gap) becomes 2, -1.
        linetype.SetSegments(data.Segments.Select(s => s.IsDash ? s.Length : -s.Length));
        ApplySettings(data, linetype);
    }

    public static byte[] EncodeHatchPattern(HatchPattern pattern)
    {
        using var stream = new MemoryStream();
        using (var writer = Wire.CreateWriter(stream))
        {
            writer.Write(HatchPatternFormat);
            writer.Write(pattern.Name ?? "");
            WriteSettings(writer, pattern);
            var count = pattern.HatchLineCount;
            Wire.WriteCount(writer, count);
            for (var i = 0; i < count; i++)
            {
                // Per line: angle, base point x and y, offset x and y, dash count, then each dash,
                // in the order the decoder reads them.
                var line = pattern.HatchLineAt(i);
                writer.Write(line.Angle);
                writer.Write(line.BasePoint.X); writer.Write(line.BasePoint.Y);
                writer.Write(line.Offset.X); writer.Write(line.Offset.Y);
                var dashes = line.DashCount;
                Wire.WriteCount(writer, dashes);
                for (var d = 0; d < dashes; d++) writer.Write(line.DashAt(d));
            }
        }
        return stream.ToArray();
    }

    public static StyleData? DecodeHatchPattern(byte[] payload)
    {
        using var stream = new MemoryStream(payload, false);
        using var reader = Wire.CreateReader(stream);
        if (reader.ReadByte() != HatchPatternFormat) return null;
        var data = new StyleData { Name = reader.ReadString(), Settings = ReadSettings(reader) };
        var lines = Wire.ReadCount(reader);
        for (var i = 0; i < lines; i++)
        {
            var angle = reader.ReadDouble();
            var basePoint = new Point2d(reader.ReadDouble(), reader.ReadDouble());
            var offset = new Vector2d(reader.ReadDouble(), reader.ReadDouble());
            var dashes = new double[Wire.ReadCount(reader)];
            for (var d = 0; d < dashes.Length; d++) dashes[d] = reader.ReadDouble();
            data.Lines.Add(new HatchLineData(angle, basePoint, offset, dashes));
        }
        return data;
    }

    public static void ApplyHatchPattern(StyleData data, HatchPattern pattern)
    {
        // Settings go in before the lines, so the lines sent are the ones the pattern ends with.
        ApplySettings(data, pattern);
        pattern.SetHatchLines(data.Lines.Select(l =>
        {
            var line = new HatchLine { Angle = l.Angle, BasePoint = l.BasePoint, Offset = l.Offset };
            line.SetDashes(l.Dashes);
            return line;
        }));
    }

    /// <summary>The one character that names each supported value shape.</summary>
    private static char TagOf(Type type)
    {
        if (type == typeof(bool)) return 'b';
        if (type == typeof(int)) return 'i';
        if (type == typeof(double)) return 'd';
        if (type == typeof(float)) return 'f';
        if (type == typeof(string)) return 's';
        if (type == typeof(Color)) return 'c';
        // Enums of any kind share one tag; the receiver rebuilds the value from its own property's
        // enum type.
        if (type.IsEnum) return 'e';
        return '\0';
    }

    /// <summary>The readable, settable, non-indexed public instance properties of one type, sorted by name.</summary>
    private static IEnumerable<PropertyInfo> Settable(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetSetMethod() is not null && p.GetIndexParameters().Length == 0 &&
                        !NotSettings.Contains(p.Name) && p.GetCustomAttribute<ObsoleteAttribute>() is null &&
                        TagOf(p.PropertyType) != '\0')
            .OrderBy(p => p.Name, StringComparer.Ordinal);

    private static void WriteSettings(BinaryWriter w, object target)
    {
        var values = new List<(string Name, char Tag, object Value)>();
        foreach (var prop in Settable(target.GetType()))
        {
            try
            {
                // A getter that throws drops just that property; a null value is not written at
                // all, so the receiver keeps its own.
                var value = prop.GetValue(target);
                if (value is not null) values.Add((prop.Name, TagOf(prop.PropertyType), value));
            }
            catch (Exception)
            {
                continue;
            }
        }
        // The count is taken after skipping, so it matches the entries actually written.
        Wire.WriteCount(w, values.Count);
        foreach (var (name, tag, value) in values)
        {
            w.Write(name);
            w.Write(tag);
            switch (tag)
            {
                case 'b': w.Write((bool)value); break;
                case 'i': w.Write((int)value); break;
                // -0.0 is written as 0, so equal settings give equal bytes.
                case 'd': w.Write(Normal((double)value)); break;
                case 'f': w.Write((float)value); break;
                case 's': w.Write((string)value); break;
                case 'c': w.Write(((Color)value).ToArgb()); break;
                // Every enum widens to a 64-bit integer, whatever its underlying type;
                // ApplySettings turns it back with Enum.ToObject.
                default: w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            }
        }
    }

    /// <summary>No negative zero on the wire.</summary>
    private static double Normal(double value) => value == 0 ? 0 : value;

    private static List<(string Name, char Tag, object Value)> ReadSettings(BinaryReader r)
    {
        var n = Wire.ReadCount(r);
        var values = new List<(string, char, object)>(n);
        for (var i = 0; i < n; i++)
        {
            var name = r.ReadString();
            // The tag is written with BinaryWriter.Write(char) and read back with ReadChar, so
            // both sides use the same character encoding.
            var tag = r.ReadChar();
            object value = tag switch
            {
                'b' => r.ReadBoolean(),
                'i' => r.ReadInt32(),
                'd' => r.ReadDouble(),
                'f' => r.ReadSingle(),
                's' => r.ReadString(),
                'c' => Color.FromArgb(r.ReadInt32()),
                'e' => r.ReadInt64(),
                _ => throw new InvalidDataException($"Unknown setting kind '{tag}'."),
            };
            values.Add((name, tag, value));
        }
        return values;
    }

    /// <summary>Applies every setting whose name and type the target still has; the rest are skipped.</summary>
    private static void ApplySettings(StyleData data, object target)
    {
        // Names are matched against the receiver's own class, so a property that class lacks is
        // skipped by name.
        var theirs = Settable(target.GetType()).ToDictionary(p => p.Name, StringComparer.Ordinal);
        foreach (var (name, tag, value) in data.Settings)
        {
            // A name present with another shape (say an int sent where the receiver has a double)
            // is skipped, not converted.
            if (!theirs.TryGetValue(name, out var prop) || TagOf(prop.PropertyType) != tag) continue;
            try
            {
                var converted = tag == 'e' ? Enum.ToObject(prop.PropertyType, (long)value) : value;
                // Comparing first leaves equal values unset, so applying the same style twice sets
                // nothing the second time.
                if (!Equals(prop.GetValue(target), converted))
                    prop.SetValue(target, converted);
            }
            catch (Exception)
            {
                continue; // a value the target refuses keeps the target's own
            }
        }
    }
}
