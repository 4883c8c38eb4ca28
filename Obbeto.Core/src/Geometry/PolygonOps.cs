using System;
using System.Collections.Generic;

namespace Obbeto.Core.Geometry
{
    /// <summary>Операции над многоугольниками и линейными функциями на них.</summary>
    public static class PolygonOps
    {
        public static BBox Bounds(IEnumerable<Vec2> points)
        {
            var box = BBox.Empty;
            foreach (var p in points) box.Include(p);
            return box;
        }

        /// <summary>Площадь со знаком: против часовой стрелки — положительная.</summary>
        public static double SignedArea(IReadOnlyList<Vec2> polygon)
        {
            double twice = 0;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                twice += Vec2.Cross(polygon[j], polygon[i]);
            return twice / 2;
        }

        /// <summary>Часть многоугольника внутри треугольника, обходимого против часовой стрелки.</summary>
        public static List<Vec2> ClipByTriangle(IReadOnlyList<Vec2> polygon, Vec2 a, Vec2 b, Vec2 c)
        {
            var result = ClipHalfPlane(polygon, EdgeFunc(a, b), true);
            result = ClipHalfPlane(result, EdgeFunc(b, c), true);
            return ClipHalfPlane(result, EdgeFunc(c, a), true);
        }

        /// <summary>Функция, положительная слева от направленной прямой p→q.</summary>
        static LinearFunc EdgeFunc(Vec2 p, Vec2 q) => new LinearFunc(p.Y - q.Y, q.X - p.X, Vec2.Cross(p, q));

        /// <summary>Часть многоугольника, где f ≥ 0 (при <paramref name="positive"/>) или f ≤ 0; обход сохраняется.</summary>
        public static List<Vec2> ClipHalfPlane(IReadOnlyList<Vec2> polygon, LinearFunc f, bool positive)
        {
            var result = new List<Vec2>(polygon.Count + 2);
            var sign = positive ? 1.0 : -1.0;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                Vec2 prev = polygon[j], cur = polygon[i];
                double fp = sign * f.Eval(prev), fc = sign * f.Eval(cur);
                // An edge crossing the line strictly gets its crossing point; vertices on the line are kept.
                if ((fp < 0 && fc > 0) || (fp > 0 && fc < 0))
                    result.Add(prev + (cur - prev) * (fp / (fp - fc)));
                if (fc >= 0) result.Add(cur);
            }
            return result;
        }

        /// <summary>Интеграл f по многоугольнику; знак — по обходу многоугольника.</summary>
        public static double Integrate(IReadOnlyList<Vec2> polygon, LinearFunc f)
        {
            if (polygon.Count < 3) return 0;
            var o = polygon[0];
            var fo = f.Eval(o);
            double sum = 0;
            // Fan of triangles from the first vertex: each adds its signed area times the mean of f at its corners.
            for (var i = 1; i + 1 < polygon.Count; i++)
                sum += Vec2.Cross(polygon[i] - o, polygon[i + 1] - o) * (fo + f.Eval(polygon[i]) + f.Eval(polygon[i + 1]));
            return sum / 6;
        }

        /// <summary>Отрезок, по которому линия f = 0 пересекает выпуклый многоугольник; false, если пересечения нет.</summary>
        public static bool ZeroSegment(IReadOnlyList<Vec2> polygon, LinearFunc f, out Vec2 p, out Vec2 q)
        {
            p = q = Vec2.Zero;
            var points = new List<Vec2>();
            var zeros = 0;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                Vec2 prev = polygon[j], cur = polygon[i];
                double fp = f.Eval(prev), fc = f.Eval(cur);
                if ((fp < 0 && fc > 0) || (fp > 0 && fc < 0))
                    points.Add(prev + (cur - prev) * (fp / (fp - fc)));
                if (fc == 0) { points.Add(cur); zeros++; }
            }
            // f is zero everywhere on the polygon: there is no line.
            if (points.Count < 2 || zeros == polygon.Count) return false;
            p = points[0];
            var best = 0.0;
            foreach (var r in points)
            {
                var d = Vec2.Distance(p, r);
                if (d > best) { best = d; q = r; }
            }
            return best > 0;
        }
    }
}
