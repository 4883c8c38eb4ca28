// Stands in for the host CAD API (Autodesk.AutoCAD.Geometry): plain points, vectors and matrices.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1).ToPoint();
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() => this / Length;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0).ToVector();
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double k) => new Vector3d(a.X * k, a.Y * k, a.Z * k);
        public static Vector3d operator /(Vector3d a, double k) => new Vector3d(a.X / k, a.Y / k, a.Z / k);
    }

    /// <summary>Affine 4×4 matrix acting on column vectors.</summary>
    public struct Matrix3d
    {
        private readonly double[] _m; // row-major; null means identity

        private Matrix3d(double[] m) { _m = m; }

        private double this[int r, int c] => _m == null ? (r == c ? 1 : 0) : _m[r * 4 + c];

        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>Rotation by <paramref name="angle"/> (counter-clockwise about the axis) around a point.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0,
                t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X, 0,
                t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c, 0,
                0, 0, 0, 1,
            });
            return Displacement(center.GetAsVector()) * r * Displacement(-center.GetAsVector());
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var m = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++) m[r * 4 + c] += a[r, k] * b[k, c];
            return new Matrix3d(m);
        }

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(
            new Point3d(this[0, 3], this[1, 3], this[2, 3]), new Vector3d(this[0, 0], this[1, 0], this[2, 0]));

        internal (double X, double Y, double Z) Apply(double x, double y, double z, double w) =>
            (this[0, 0] * x + this[0, 1] * y + this[0, 2] * z + this[0, 3] * w,
             this[1, 0] * x + this[1, 1] * y + this[1, 2] * z + this[1, 3] * w,
             this[2, 0] * x + this[2, 1] * y + this[2, 2] * z + this[2, 3] * w);
    }

    internal static class TupleExtensions
    {
        public static Point3d ToPoint(this (double X, double Y, double Z) t) => new Point3d(t.X, t.Y, t.Z);
        public static Vector3d ToVector(this (double X, double Y, double Z) t) => new Vector3d(t.X, t.Y, t.Z);
    }

    /// <summary>
    /// This stub keeps only an origin and an X axis, while AutoCAD's CoordinateSystem3d is built
    /// from an origin and X and Y axes and also exposes Yaxis and Zaxis.
    /// </summary>
    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis) { Origin = origin; Xaxis = xAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
    }

    public class Point2dCollection : List<Point2d> { }
    public class Point3dCollection : List<Point3d> { }
    public class DoubleCollection : List<double> { }
    public class IntegerCollection : List<int> { }
}
