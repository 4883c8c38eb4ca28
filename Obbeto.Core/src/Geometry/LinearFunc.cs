using System;

namespace Obbeto.Core.Geometry
{
    /// <summary>Линейная функция на плоскости: z = A·x + B·y + C.</summary>
    public readonly struct LinearFunc
    {
        public double A { get; }
        public double B { get; }
        public double C { get; }

        public LinearFunc(double a, double b, double c)
        {
            A = a;
            B = b;
            C = c;
        }

        /// <summary>Плоскость через три точки; false, если в плане они лежат на одной прямой.</summary>
        public static bool TryFromPoints(Vec3 p, Vec3 q, Vec3 r, out LinearFunc f)
        {
            double ux = q.X - p.X, uy = q.Y - p.Y, uz = q.Z - p.Z;
            double vx = r.X - p.X, vy = r.Y - p.Y, vz = r.Z - p.Z;
            var det = ux * vy - vx * uy;
            // Relative to the squared sides, so the test does not depend on the triangle's size.
            if (Math.Abs(det) <= 1e-12 * (ux * ux + uy * uy + vx * vx + vy * vy))
            {
                f = default;
                return false;
            }
            var a = (uz * vy - vz * uy) / det;
            var b = (ux * vz - vx * uz) / det;
            f = new LinearFunc(a, b, p.Z - a * p.X - b * p.Y);
            return true;
        }

        public double Eval(Vec2 p) => A * p.X + B * p.Y + C;
        public LinearFunc AddConstant(double value) => new LinearFunc(A, B, C + value);
        public static LinearFunc operator -(LinearFunc f, LinearFunc g) => new LinearFunc(f.A - g.A, f.B - g.B, f.C - g.C);
    }
}
