/*
 * Converts between Vec2 lists and Clipper2's double-precision PathsD. It also wraps Clipper2's
 * boolean operations, rectangle clipping and open-line clipping, all at the fixed Precision.
 * Callers convert rings with ToPaths, run Union, Intersect, Difference or one of the clip methods,
 * and turn the results back with ToLists. Bounds and Area read PathsD directly without converting.
 */
using System.Collections.Generic;
using Clipper2Lib;

namespace Obbeto.Core.Geometry
{
    /// <summary>
    /// Булевы операции над контурами (Clipper2, PathsD). Все операции идут с точностью
    /// <see cref="Precision"/> знаков: площади расчёта сравниваются с допуском 1e-8 м².
    /// </summary>
    public static class Clip
    {
        /// <summary>
        /// Clipper2 works on coordinates scaled by 10^Precision and rounded to integers, so for
        /// example 1.5 becomes 150000000, and detail finer than 1e-8 is lost.
        /// </summary>
        public const int Precision = 8;

        public static PathD ToPath(IEnumerable<Vec2> points)
        {
            var path = new PathD();
            foreach (var p in points) path.Add(new PointD(p.X, p.Y));
            return path;
        }

        /// <summary>Контуры в PathsD; при <paramref name="orientPositive"/> каждый обходится против часовой стрелки.</summary>
        public static PathsD ToPaths(IEnumerable<IReadOnlyList<Vec2>> rings, bool orientPositive)
        {
            var paths = new PathsD();
            foreach (var ring in rings)
            {
                var path = ToPath(ring);
                // Reversing the list in place flips the sign of the ring's area without moving any
                // point. With orientPositive false, each ring keeps its input winding.
                if (orientPositive && !Clipper.IsPositive(path)) path.Reverse();
                paths.Add(path);
            }
            return paths;
        }

        public static List<Vec2> ToList(PathD path)
        {
            var list = new List<Vec2>(path.Count);
            foreach (var p in path) list.Add(new Vec2(p.x, p.y));
            return list;
        }

        public static List<List<Vec2>> ToLists(PathsD paths)
        {
            var lists = new List<List<Vec2>>(paths.Count);
            foreach (var path in paths) lists.Add(ToList(path));
            return lists;
        }

        /// <summary>
        /// Union has no clip set: all input paths are subjects and are merged under the given fill
        /// rule, which is NonZero unless stated.
        /// </summary>
        public static PathsD Union(PathsD paths, FillRule fillRule = FillRule.NonZero) => Clipper.BooleanOp(ClipType.Union, paths, null, fillRule, Precision);
        /// <summary>
        /// Intersect and Difference always use NonZero. Under that rule, a ring and its reversed
        /// copy in the same set cancel each other out.
        /// </summary>
        public static PathsD Intersect(PathsD subject, PathsD clip) => Clipper.Intersect(subject, clip, FillRule.NonZero, Precision);
        public static PathsD Difference(PathsD subject, PathsD clip) => Clipper.Difference(subject, clip, FillRule.NonZero, Precision);

        /// <summary>Площадь с учётом знака: дыры вычитаются.</summary>
        public static double Area(PathsD paths) => Clipper.Area(paths);

        /// <summary>
        /// Every point of every path goes into one BBox, so an empty PathsD yields a box whose
        /// IsEmpty is true.
        /// </summary>
        public static BBox Bounds(PathsD paths)
        {
            var box = BBox.Empty;
            foreach (var path in paths)
                foreach (var p in path) box.Include(new Vec2(p.x, p.y));
            return box;
        }

        /// <summary>
        /// Clipper2's RectD takes left, top, right and bottom in that order, so MinY is passed in
        /// the top position.
        /// </summary>
        public static PathsD RectClip(BBox box, PathsD paths) =>
            Clipper.RectClip(new RectD(box.MinX, box.MinY, box.MaxX, box.MaxY), paths, Precision);

        /// <summary>Части открытых линий внутри замкнутых контуров.</summary>
        public static PathsD ClipOpen(PathsD openPaths, PathsD closedClip)
        {
            var clipper = new ClipperD(Precision);
            clipper.AddOpenSubject(openPaths);
            clipper.AddClip(closedClip);
            var closed = new PathsD();
            var open = new PathsD();
            // Open subjects can only be cut, never filled, so their pieces land in the open
            // solution. The closed solution stays empty and is discarded.
            clipper.Execute(ClipType.Intersection, FillRule.NonZero, closed, open);
            return open;
        }
    }
}
