/*
 * An immutable 2D point or vector value. It carries the arithmetic the polygon code relies on:
 * component-wise add, subtract, negate, scale and divide, plus dot and cross products, length,
 * normalisation and rotation.
 */
using System;

namespace Obbeto.Core.Geometry
{
    /// <summary>Точка или вектор на плоскости.</summary>
    public readonly struct Vec2
    {
        public double X { get; }
        public double Y { get; }

        public Vec2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static Vec2 Zero => new Vec2(0, 0);

        /// <summary>
        /// Example: for (3, 4), LengthSquared is 25 and Length is 5.
        /// </summary>
        public double Length => Math.Sqrt(LengthSquared);
        public double LengthSquared => X * X + Y * Y;
        /// <summary>Вектор, повёрнутый на +90°.</summary>
        public Vec2 PerpLeft => new Vec2(-Y, X);

        /// <summary>Единичный вектор того же направления; нулевой остаётся нулевым.</summary>
        public Vec2 Normalized()
        {
            var length = Length;
            // The length check keeps a zero vector from being divided by zero, which would give
            // NaN components.
            return length > 0 ? this / length : Zero;
        }

        /// <summary>Поворот против часовой стрелки на угол в радианах.</summary>
        public Vec2 Rotate(double angle)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            // This is the standard rotation matrix. For example, (1, 0) rotated by π/2 gives (cos
            // π/2, sin π/2), which is approximately (0, 1) up to rounding.
            return new Vec2(X * cos - Y * sin, X * sin + Y * cos);
        }

        /// <summary>
        /// Dot is positive when the vectors lie within 90° of each other and zero when they are
        /// perpendicular.
        /// </summary>
        public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;
        /// <summary>Z-компонента векторного произведения.</summary>
        public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
        public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.X, -a.Y);
        public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);
        public static Vec2 operator /(Vec2 a, double k) => new Vec2(a.X / k, a.Y / k);
    }
}
