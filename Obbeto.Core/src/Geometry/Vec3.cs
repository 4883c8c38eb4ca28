/*
 * An immutable 3D point with no operations of its own; code that uses it reads X, Y and Z
 * directly.
 */
namespace Obbeto.Core.Geometry
{
    /// <summary>Точка в пространстве.</summary>
    public readonly struct Vec3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
