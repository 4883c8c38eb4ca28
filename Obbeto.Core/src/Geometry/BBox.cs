/*
 * An axis-aligned rectangle stored as four mutable bounds. Callers start from Empty and widen it
 * point by point with Include. Width and Height read 0 as long as the bounds are still inverted.
 */
namespace Obbeto.Core.Geometry
{
    /// <summary>Габаритный прямоугольник.</summary>
    public struct BBox
    {
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }

        public BBox(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        /// <summary>Пустой прямоугольник: первая добавленная точка становится им целиком.</summary>
        public static BBox Empty => new BBox(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

        /// <summary>
        /// Empty has MinX = +∞ and MaxX = −∞, so it reads as empty. A box built from one point has
        /// MinX == MaxX, so it is not empty, and its Width is 0.
        /// </summary>
        public bool IsEmpty => MinX > MaxX || MinY > MaxY;
        public double Width => IsEmpty ? 0 : MaxX - MinX;
        public double Height => IsEmpty ? 0 : MaxY - MinY;

        /// <summary>
        /// Include mutates the struct in place, so it only affects a variable and not a copy. Each
        /// bound is tested separately, so on Empty a single point moves all four bounds.
        /// </summary>
        public void Include(Vec2 p)
        {
            if (p.X < MinX) MinX = p.X;
            if (p.X > MaxX) MaxX = p.X;
            if (p.Y < MinY) MinY = p.Y;
            if (p.Y > MaxY) MaxY = p.Y;
        }

        /// <summary>Пересекаются ли прямоугольники; касание считается пересечением, пустой не пересекает ничего.</summary>
        public bool Intersects(BBox other) =>
            MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;
    }
}
