// Stand-in for RhinoCommon's surfaces, breps and curves (Rhino.Geometry): a NURBS surface is
// its control-point grid, a brep a single face over one surface, a curve its control points.
// Nothing is evaluated beyond what the plug-in reads.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// CreateFromPoints lays a flat point list into a u-major grid, which GetControlPoint reads
    /// back, and CreateFromSurface wraps a surface as the brep's only face. Closedness comes from
    /// control points alone: a surface or open curve counts as closed only where its first and last
    /// control points lie within 1e-9 of each other, and a periodic curve is always closed.
    /// </summary>
    public struct ControlPoint
    {
        public Point3d Location;
        public ControlPoint(Point3d location) { Location = location; }
    }

    public abstract class Surface : GeometryBase
    {
        /// <summary>Closed in U (direction 0) or V (1).</summary>
        public abstract bool IsClosed(int direction);
        public abstract NurbsSurface ToNurbsSurface();
    }

    public class NurbsSurface : Surface
    {
        NurbsSurface(Point3d[,] points) { Points = new NurbsSurfacePointList(points); }

        public NurbsSurfacePointList Points { get; }

        /// <summary>A surface over uCount x vCount control points, given u-major (point u * vCount + v).</summary>
        public static NurbsSurface CreateFromPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree)
        {
            var list = new List<Point3d>(points);
            if (uCount < 2 || vCount < 2 || list.Count != uCount * vCount) return null;
            var grid = new Point3d[uCount, vCount];
            for (int u = 0; u < uCount; u++) for (int v = 0; v < vCount; v++) grid[u, v] = list[u * vCount + v];
            return new NurbsSurface(grid);
        }

        /// <summary>True when the first and last control-point columns (U) or rows (V) coincide.</summary>
        public override bool IsClosed(int direction)
        {
            int cu = Points.CountU, cv = Points.CountV;
            int n = direction == 0 ? cv : cu;
            for (int k = 0; k < n; k++)
            {
                Point3d a = direction == 0 ? Points.GetControlPoint(0, k).Location : Points.GetControlPoint(k, 0).Location;
                Point3d b = direction == 0 ? Points.GetControlPoint(cu - 1, k).Location : Points.GetControlPoint(k, cv - 1).Location;
                if (a.DistanceTo(b) > 1e-9) return false;
            }
            return true;
        }

        public override NurbsSurface ToNurbsSurface() => this;
    }

    public class NurbsSurfacePointList
    {
        readonly Point3d[,] _points;
        internal NurbsSurfacePointList(Point3d[,] points) { _points = points; }
        public int CountU => _points.GetLength(0);
        public int CountV => _points.GetLength(1);
        public ControlPoint GetControlPoint(int u, int v) => new ControlPoint(_points[u, v]);
    }

    public class Brep : GeometryBase
    {
        public BrepFaceList Faces { get; } = new BrepFaceList();

        public static Brep CreateFromSurface(Surface surface)
        {
            var brep = new Brep();
            brep.Faces.List.Add(new BrepFace(surface));
            return brep;
        }
    }

    public class BrepFaceList
    {
        internal readonly List<BrepFace> List = new();
        public int Count => List.Count;
        public BrepFace this[int index] => List[index];
    }

    public class BrepFace
    {
        readonly Surface _surface;
        internal BrepFace(Surface surface) { _surface = surface; }
        public Surface UnderlyingSurface() => _surface;
    }

    public abstract class Curve : GeometryBase
    {
        public abstract bool IsClosed { get; }
        public abstract bool IsPeriodic { get; }
    }

    public class NurbsCurve : Curve
    {
        readonly bool _periodic;
        NurbsCurve(List<Point3d> points, bool periodic) { Points = points; _periodic = periodic; }

        /// <summary>The control points, in order.</summary>
        public IReadOnlyList<Point3d> Points { get; }

        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var list = new List<Point3d>(points);
            return list.Count > degree ? new NurbsCurve(list, periodic) : null;
        }

        public override bool IsPeriodic => _periodic;
        public override bool IsClosed => _periodic || Points[0].DistanceTo(Points[Points.Count - 1]) <= 1e-9;
    }
}
