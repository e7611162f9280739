// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Geometry), written from the plug-in's calls:
// points, vectors and 3-D transforms with real math. Not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator -(Point2d a, Vector2d v) => new Point2d(a.X - v.X, a.Y - v.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
        /// <summary>
        /// Both operators compare exactly, with no tolerance, whereas AutoCAD's Point2d equality
        /// compares within the global tolerance.
        /// </summary>
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
        public bool Equals(Point2d o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Point2d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() * 31 + Y.GetHashCode();
        public override string ToString() => $"({X},{Y})";
    }

    public struct Vector2d
    {
        public double X { get; }
        public double Y { get; }
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>Unsigned angle between the two vectors, 0..π.</summary>
        public double GetAngleTo(Vector2d v)
        {
            double c = (X * v.X + Y * v.Y) / (Length * v.Length);
            return Math.Acos(Math.Max(-1, Math.Min(1, c)));
        }
    }

    public struct Point3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { var l = Length; return new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }

    /// <summary>4×4 affine matrix, row-major, acting on column vectors.</summary>
    public struct Matrix3d
    {
        readonly double[] _m;
        Matrix3d(double[] m) { _m = m; }
        double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>Rotation by angle (radians, right hand) about an axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis.GetNormal(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * a.X * a.X + c,       t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0,
                t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c,       t * a.Y * a.Z - s * a.X, 0,
                t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c,       0,
                0, 0, 0, 1
            });
            return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
        }

        /// <summary>Maps the XY plane of the arbitrary-axis frame of normal onto world coordinates.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.GetNormal();
            var x = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : Vector3d.ZAxis).CrossProduct(n).GetNormal();
            var y = n.CrossProduct(x).GetNormal();
            return new Matrix3d(new double[] { x.X, y.X, n.X, 0, x.Y, y.Y, n.Y, 0, x.Z, y.Z, n.Z, 0, 0, 0, 0, 1 });
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var A = a.M; var B = b.M; var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += A[i * 4 + k] * B[k * 4 + j];
            return new Matrix3d(r);
        }

        public Matrix3d Inverse()
        {
            // Gauss-Jordan elimination with partial pivoting.
            var a = (double[])M.Clone(); var inv = Identity.M;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-15) throw new InvalidOperationException("singular matrix");
                for (int k = 0; k < 4; k++)
                {
                    (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                    (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
                }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                               m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                               m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
    }

    public class Point3dCollection : List<Point3d> { }

    public class IntegerCollection : List<int> { }

    public class DoubleCollection : List<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
    }
}
