// Stand-in for the Rhino host (RhinoCommon), not the real library: geometry.
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    [JsonPolymorphic]
    [JsonDerivedType(typeof(Point), "Point")]
    [JsonDerivedType(typeof(PolylineCurve), "PolylineCurve")]
    [JsonDerivedType(typeof(Brep), "Brep")]
    [JsonDerivedType(typeof(Extrusion), "Extrusion")]
    [JsonDerivedType(typeof(Mesh), "Mesh")]
    [JsonDerivedType(typeof(SubD), "SubD")]
    [JsonDerivedType(typeof(InstanceReferenceGeometry), "InstanceReference")]
    [JsonDerivedType(typeof(AnnotationBase), "Annotation")]
    [JsonDerivedType(typeof(Hatch), "Hatch")]
    [JsonDerivedType(typeof(DetailView), "Detail")]
    public abstract class CommonObject
    {
        /// <summary>
        /// The options are ignored and the output is plain System.Text.Json with a type tag;
        /// RhinoCommon's ToJSON honors the chosen Rhino version and the user-data flag.
        /// </summary>
        public string? ToJSON(SerializationOptions options) => JsonSerializer.Serialize(this);

        public static object? FromJSON(string json)
        {
            try { return JsonSerializer.Deserialize<CommonObject>(json); }
            catch (JsonException) { return null; }
        }
    }
}

namespace Rhino.FileIO
{
    public class SerializationOptions
    {
        public int RhinoVersion { get; set; }
        public bool WriteUserData { get; set; }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d(double x, double y, double z)
    {
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
        public double Z { get; set; } = z;
        public static Point3d Origin => new(0, 0, 0);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Vector3d(double x, double y, double z)
    {
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
        public double Z { get; set; } = z;
        public static Vector3d ZAxis => new(0, 0, 1);
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Unitize()
        {
            double length = Length;
            if (length > 0) { X /= length; Y /= length; Z /= length; }
        }

        public int IsParallelTo(Vector3d other, double tolerance)
        {
            double lengths = Length * other.Length;
            if (lengths == 0) return 0;
            double cos = (X * other.X + Y * other.Y + Z * other.Z) / lengths;
            return cos >= Math.Cos(tolerance) ? 1 : cos <= -Math.Cos(tolerance) ? -1 : 0;
        }

        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Point2d(double x, double y)
    {
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
    }

    public struct Vector2d(double x, double y)
    {
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
    }

    public struct Line(Point3d from, Point3d to)
    {
        public Point3d From = from, To = to;
    }

    public struct Plane(Point3d origin, Vector3d normal)
    {
        public Point3d Origin = origin;
        public Vector3d Normal = normal;
    }

    public struct BoundingBox(Point3d min, Point3d max)
    {
        public Point3d Min { get; private set; } = min;
        public Point3d Max { get; private set; } = max;
        public static BoundingBox Empty => new(new(1, 0, 0), new(-1, 0, 0));
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        internal static BoundingBox Of(IEnumerable<Point3d> points)
        {
            var box = Empty;
            foreach (var p in points) box.Union(new(p, p));
            return box;
        }

        public override string ToString() => $"{Min} to {Max}";
    }

    // Row-major 4x4 matrix.
    public struct Transform(double[] m)
    {
        public double[] M { get; set; } = m;

        public static Transform Translation(Vector3d motion) =>
            new([1, 0, 0, motion.X, 0, 1, 0, motion.Y, 0, 0, 1, motion.Z, 0, 0, 0, 1]);

        /// <summary>
        /// Only the plane's origin is used, so scaling runs along the world axes; RhinoCommon
        /// scales along the plane's own X, Y and Z axes.
        /// </summary>
        public static Transform Scale(Plane plane, double xScale, double yScale, double zScale)
        {
            var o = plane.Origin;
            return new([xScale, 0, 0, o.X * (1 - xScale), 0, yScale, 0, o.Y * (1 - yScale), 0, 0, zScale, o.Z * (1 - zScale), 0, 0, 0, 1]);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var m = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        m[r * 4 + c] += a.M[r * 4 + k] * b.M[k * 4 + c];
            return new(m);
        }

        internal Point3d Apply(Point3d p)
        {
            double w = M[12] * p.X + M[13] * p.Y + M[14] * p.Z + M[15];
            return new((M[0] * p.X + M[1] * p.Y + M[2] * p.Z + M[3]) / w,
                (M[4] * p.X + M[5] * p.Y + M[6] * p.Z + M[7]) / w,
                (M[8] * p.X + M[9] * p.Y + M[10] * p.Z + M[11]) / w);
        }
    }

    public abstract class GeometryBase : Runtime.CommonObject
    {
        public abstract DocObjects.ObjectType ObjectType { get; }
        /// <summary>
        /// Types that don't override this, such as Brep, Extrusion, Mesh, SubD, annotations,
        /// hatches and block instances, give an empty box here, where RhinoCommon computes their
        /// real extent.
        /// </summary>
        public virtual BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
        /// <summary>
        /// Copies through a JSON round trip, so only properties the serializer writes carry over;
        /// RhinoCommon copies the whole object.
        /// </summary>
        public GeometryBase? Duplicate() => FromJSON(ToJSON(new())!) as GeometryBase;
        /// <summary>
        /// Types without an override report success but leave their geometry unchanged; RhinoCommon
        /// moves them.
        /// </summary>
        public virtual bool Transform(Transform xform) => true;
    }

    public class Point(Point3d location) : GeometryBase
    {
        public Point3d Location { get; set; } = location;
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Point;
        public override BoundingBox GetBoundingBox(bool accurate) => new(Location, Location);
        public override bool Transform(Transform xform) { Location = xform.Apply(Location); return true; }
    }

    public abstract class Curve : GeometryBase
    {
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Curve;
    }

    public class PolylineCurve(Point3d[] points) : Curve
    {
        public Point3d[] Points { get; set; } = points;
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Points);
        public override bool Transform(Transform xform) { Points = Points.Select(xform.Apply).ToArray(); return true; }
    }

    public class Brep : GeometryBase
    {
        public bool IsSolid { get; set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Brep;
        /// <summary>
        /// Always empty here; RhinoCommon returns the edge curves.
        /// </summary>
        public IEnumerable<Curve> DuplicateEdgeCurves(bool nakedOnly) => [];
    }

    public class Extrusion : GeometryBase
    {
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Extrusion;
        /// <summary>
        /// Gives an empty Brep, not one built from the extrusion as RhinoCommon does.
        /// </summary>
        public Brep? ToBrep() => new();
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh { get; } = new();
    }

    public class Mesh : GeometryBase
    {
        public bool IsClosed { get; set; }
        [JsonIgnore]
        public MeshNormals Normals { get; } = new();
        public MeshFaces Faces { get; set; } = new();
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Mesh;
        /// <summary>
        /// Only face counts are summed; RhinoCommon also copies vertices, faces and the other mesh
        /// data.
        /// </summary>
        public void Append(Mesh other) => Faces.Count += other.Faces.Count;
        public void Append(Mesh[] others) { foreach (var other in others) Append(other); }
        /// <summary>
        /// Both mesh builders return empty results here, where RhinoCommon builds real meshes from
        /// the input.
        /// </summary>
        public static Mesh? CreateFromSubD(SubD subd, int level) => new();
        public static Mesh[]? CreateFromBrep(Brep brep, MeshingParameters parameters) => [];

        public class MeshNormals
        {
            public void ComputeNormals() { }
        }

        public class MeshFaces
        {
            public int Count { get; set; }
        }
    }

    public class SubD : GeometryBase
    {
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.SubD;
    }

    public class InstanceReferenceGeometry(Guid parentIdefId, Transform xform) : GeometryBase
    {
        public Guid ParentIdefId { get; set; } = parentIdefId;
        public Transform Xform { get; set; } = xform;
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.InstanceReference;
        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
    }

    public class AnnotationBase : GeometryBase
    {
        public Guid DimensionStyleId { get; set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Annotation;
    }

    public class Hatch : GeometryBase
    {
        public int PatternIndex { get; set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Hatch;
    }

    public class DetailView : GeometryBase
    {
        public bool IsProjectionLocked { get; set; }
        public Point3d Corner0 { get; set; }
        public Point3d Corner1 { get; set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Detail;
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of([Corner0, Corner1]);
        public override bool Transform(Transform xform) { Corner0 = xform.Apply(Corner0); Corner1 = xform.Apply(Corner1); return true; }
    }
}
