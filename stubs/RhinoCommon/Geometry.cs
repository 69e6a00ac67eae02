// Stand-in for RhinoCommon's geometry primitives (Rhino.Geometry): points, vectors, lines,
// planes and component indices, with the members the plug-in calls. Rhino itself is not
// rebuilt; the maths here is computed for real from the input.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => X != RhinoMath.UnsetValue && Y != RhinoMath.UnsetValue && Z != RhinoMath.UnsetValue
            && double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

        public bool Unitize()
        {
            double l = Length;
            if (!IsValid || l <= 0) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        /// <summary>The dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d PointAt(double t) => new Point3d(From.X + (To.X - From.X) * t, From.Y + (To.Y - From.Y) * t, From.Z + (To.Z - From.Z) * t);
    }

    public enum PlaneFitResult { Success = 0, Inclined = 1, Failure = -1 }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;
        public Vector3d Normal => ZAxis;
        public static Plane WorldXY => new Plane { Origin = new Point3d(0, 0, 0), XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };

        /// <summary>Parameters of the point's projection onto the plane, along its X and Y axes.</summary>
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return true;
        }

        /// <summary>
        /// Least-squares plane: the origin is the centroid, the normal the direction of least spread
        /// (the covariance's smallest eigenvector), the X axis that of the most. Fails on fewer than
        /// three points and on collinear ones.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = WorldXY;
            var pts = new List<Point3d>(points);
            if (pts.Count < 3) return PlaneFitResult.Failure;
            double cx = 0, cy = 0, cz = 0;
            foreach (var p in pts) { cx += p.X; cy += p.Y; cz += p.Z; }
            var c = new Point3d(cx / pts.Count, cy / pts.Count, cz / pts.Count);
            var m = new double[3, 3];
            foreach (var p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
            }
            Eigen(m, out double[] values, out double[,] vectors);
            int lo = 0, hi = 0;
            for (int k = 1; k < 3; k++) { if (values[k] < values[lo]) lo = k; if (values[k] > values[hi]) hi = k; }
            int mid = 3 - lo - hi;
            if (lo == hi || values[mid] <= 1e-12 * Math.Max(1.0, values[hi])) return PlaneFitResult.Failure;
            var n = new Vector3d(vectors[0, lo], vectors[1, lo], vectors[2, lo]);
            // The sign is fixed so the normal's largest component is positive.
            double big = Math.Abs(n.X) >= Math.Abs(n.Y) && Math.Abs(n.X) >= Math.Abs(n.Z) ? n.X : Math.Abs(n.Y) >= Math.Abs(n.Z) ? n.Y : n.Z;
            if (big < 0) n = -n;
            n.Unitize();
            var x = new Vector3d(vectors[0, hi], vectors[1, hi], vectors[2, hi]);
            x.Unitize();
            plane = new Plane { Origin = c, XAxis = x, YAxis = Vector3d.CrossProduct(n, x), ZAxis = n };
            return PlaneFitResult.Success;
        }

        // Jacobi rotations on a symmetric 3 x 3 matrix: eigenvalues and column eigenvectors.
        static void Eigen(double[,] a, out double[] values, out double[,] v)
        {
            v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-15) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }
    }

    public enum ComponentIndexType
    {
        InvalidType = 0,
        MeshVertex = 11,
        MeshTopologyVertex = 12,
        MeshTopologyEdge = 13,
        MeshFace = 14,
        SubdVertex = 16,
        SubdEdge = 17,
        SubdFace = 18,
    }

    /// <summary>A sub-object of a piece of geometry: its kind and its index (or SubD element Id).</summary>
    public readonly record struct ComponentIndex(ComponentIndexType ComponentIndexType, int Index);

    /// <summary>
    /// Has no members in this stub, while Rhino's GeometryBase carries bounding boxes, transforms
    /// and user data.
    /// </summary>
    public abstract class GeometryBase
    {
    }
}
