using System;
using System.Collections.Generic;
using Clipper2Lib;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;
using Obbeto.Core.Surfaces;

namespace Obbeto.Core.Calculation
{
    /// <summary>
    /// Отметки на границе области расчёта. Кандидаты — концы линий сетки, обрезанных по области,
    /// и вершины контура с заметным поворотом. Черная и красная отметки берутся из TIN'ов
    /// существующей и проектной поверхностей (<see cref="Tin"/>), при необходимости с небольшим
    /// сдвигом внутрь. Точки, совпадающие с узлами сетки или лежащие ближе заданного шага
    /// к уже отмеченным, пропускаются.
    /// </summary>
    public static class BoundaryLabeler
    {
        /// <summary>Допуск совпадения с узлом сетки, м.</summary>
        private const double NodeTol = 0.0001;

        /// <summary>
        /// Линии сетки: строки и столбцы узлов, открытыми ломаными.
        /// </summary>
        public static PathsD GridLines(CartogramGrid grid)
        {
            // Rows are added first, then columns, so there are Rows+1 row lines of Cols+1 nodes
            // each, followed by Cols+1 column lines of Rows+1 nodes each.
            var lines = new PathsD();
            for (int j = 0; j <= grid.Rows; j++)
            {
                var line = new PathD();
                for (int i = 0; i <= grid.Cols; i++)
                {
                    Vec2 p = grid.Node(i, j).Point;
                    line.Add(new PointD(p.X, p.Y));
                }
                lines.Add(line);
            }
            for (int i = 0; i <= grid.Cols; i++)
            {
                var line = new PathD();
                for (int j = 0; j <= grid.Rows; j++)
                {
                    Vec2 p = grid.Node(i, j).Point;
                    line.Add(new PointD(p.X, p.Y));
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>Лежит ли точка в области: чётность по контурам, точка на контуре считается внутри.</summary>
        public static bool InDomain(PathsD domain, Vec2 p)
        {
            var pt = new PointD(p.X, p.Y);
            // Each contour that contains the point flips the parity, so a point inside both an
            // outer contour and a hole inside it counts as outside.
            bool inside = false;
            foreach (PathD contour in domain)
            {
                PointInPolygonResult r = Clipper.PointInPolygon(pt, contour);
                // A point on any contour counts as inside right away, whatever the parity so far.
                if (r == PointInPolygonResult.IsOn) return true;
                if (r == PointInPolygonResult.IsInside) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Отмечает узлы, лежащие в области, и, если включены отметки на границе, добавляет
        /// в <see cref="CartogramResult.BoundaryPoints"/> точки на концах линий сетки и в вершинах
        /// контура с черной, красной и рабочей (красная − черная + сдвиг) отметками.
        /// </summary>
        public static void Compute(CartogramResult result, CalcInput input, double shift)
        {
            CartogramGrid grid = input.Grid;
            PathsD domain = input.Domain;
            CalcOptions opt = input.Options;

            NodeResult[] nodes = result.Nodes;
            // Nodes of full cells count as in the domain without a point-in-polygon test.
            var inFullCell = new bool[nodes.Length];
            foreach (CellResult c in result.Cells)
            {
                if (!c.IsFull) continue;
                foreach (int n in grid.Cells[c.CellIndex].Nodes) inFullCell[n] = true;
            }
            // узел в области: входит в полную ячейку или лежит внутри контура
            for (int i = 0; i < nodes.Length; i++)
                nodes[i].InDomain = nodes[i].Used && (inFullCell[i] || InDomain(domain, grid.Nodes[i].Point));
            if (!opt.BoundaryLabels) return;

            // The spacing is clamped to at least 0.001 m, so a zero or negative option never gives
            // a zero hash cell size.
            var occupied = new SpatialSet(Math.Max(0.001, opt.BoundaryLabelSpacing));
            // Labelled nodes go in first, so boundary labels keep the set spacing from them too.
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i].InDomain && (nodes[i].Black.HasValue || nodes[i].Red.HasValue))
                    occupied.Add(grid.Nodes[i].Point);

            // собираем все кандидаты (концы линий сетки + вершины), потом сортируем и вытесняем по расстоянию
            var candidates = new List<(Vec2 P, Vec2 Dir, bool IsVertex)>();

            // концы линий сетки, обрезанных по области, лежат на границе; направление — вдоль линии внутрь
            foreach (PathD piece in Clip.ClipOpen(GridLines(grid), domain))
            {
                // A clipped piece with fewer than two points has no direction along the line, so
                // it is skipped.
                if (piece.Count < 2) continue;
                var a = new Vec2(piece[0].x, piece[0].y);
                var b = new Vec2(piece[1].x, piece[1].y);
                var d = new Vec2(piece[piece.Count - 2].x, piece[piece.Count - 2].y);
                // Each end takes the direction toward its neighbouring point on the piece, which
                // runs along the clipped line into the domain.
                candidates.Add((a, (b - a).Normalized(), false));
                candidates.Add((new Vec2(piece[piece.Count - 1].x, piece[piece.Count - 1].y), (d - new Vec2(piece[piece.Count - 1].x, piece[piece.Count - 1].y)).Normalized(), false));
            }

            // вершины контура с поворотом не меньше порога; направление — биссектриса угла при вершине
            double angleCos = Math.Cos(opt.BoundaryVertexAngle * Math.PI / 180.0);
            foreach (PathD loop in domain)
            {
                int n = loop.Count;
                if (n < 3) continue;
                for (int i = 0; i < n; i++)
                {
                    var prev = new Vec2(loop[(i + n - 1) % n].x, loop[(i + n - 1) % n].y);
                    var cur = new Vec2(loop[i].x, loop[i].y);
                    var next = new Vec2(loop[(i + 1) % n].x, loop[(i + 1) % n].y);
                    Vec2 dirIn = (cur - prev).Normalized();
                    Vec2 dirOut = (next - cur).Normalized();
                    // The dot product of the two unit edge directions is the cosine of the turn.
                    // With the default 10°, turns under about cos 0.985 pass and smaller turns are
                    // skipped.
                    if (Vec2.Dot(dirIn, dirOut) > angleCos) continue; // поворот меньше порога
                    Vec2 backward = (prev - cur).Normalized();
                    Vec2 forward = (next - cur).Normalized();
                    // This is the sum of the unit vectors along both edges, pointing away from the
                    // vertex, so it halves the corner angle.
                    Vec2 dir = (backward + forward).Normalized();
                    // Clipper leaves the domain left of every edge, so at a right turn (a concave
                    // outer vertex or a convex hole vertex) the sum points outside and is reversed.
                    if (Vec2.Cross(dirIn, dirOut) < 0) dir = -dir;
                    candidates.Add((cur, dir, true));
                }
            }
            // False sorts before true, so grid-line ends claim spacing before vertices. List.Sort
            // is unstable, so order within each group is not kept.
            candidates.Sort((x, y) => x.IsVertex.CompareTo(y.IsVertex));

            foreach (var (pt, dir, isVertex) in candidates)
            {
                if (IsGridNode(grid, pt) || occupied.HasNear(pt)) continue;
                Evaluate(input.Existing, input.Proposed, pt, dir, out double? black, out double? red);
                if (black == null && red == null) continue; // точку не покрывает ни одна поверхность
                result.BoundaryPoints.Add(new BoundaryPoint
                {
                    Point = pt,
                    Col = NearestCol(grid, pt),
                    Black = black,
                    Red = red,
                    Work = black == null || red == null ? (double?)null : red.Value - black.Value + shift,
                    IsVertex = isVertex,
                });
                // The accepted point blocks later candidates within the spacing.
                occupied.Add(pt);
            }
        }

        /// <summary>Высоты обеих поверхностей в точке; где их нет, — в точках, сдвинутых внутрь на малые расстояния.</summary>
        private static void Evaluate(Tin ex, Tin pr, Vec2 p, Vec2 inward, out double? black, out double? red)
        {
            black = ex.ElevationAt(p);
            red = pr.ElevationAt(p);
            if (black != null && red != null) return;
            // Each step moves further inward. A height already found is kept, and only the missing
            // surface is sampled again.
            foreach (double d in new[] { NodeTol, 0.001, 0.01 })
            {
                Vec2 q = p + inward * d;
                black = black ?? ex.ElevationAt(q);
                red = red ?? pr.ElevationAt(q);
                if (black != null && red != null) return;
            }
        }

        private static bool IsGridNode(CartogramGrid grid, Vec2 p)
        {
            if (grid.Kind == GridKind.Area && grid.Cols > 0 && grid.Rows > 0)
            {
                Vec2 o = grid.Node(0, 0).Point;
                Vec2 u = grid.Node(1, 0).Point - o;
                Vec2 w = grid.Node(0, 1).Point - o;
                double lu = u.Length, lw = w.Length;
                Vec2 d = p - o;
                // fi and fj are fractional node indices along the two grid axes. Example: with a
                // 20 m step and a point 40.00005 m along u, fi = 2.0000025 and the offset is
                // 0.00005 m, which is under the tolerance.
                double fi = Vec2.Dot(d, u / lu) / lu, fj = Vec2.Dot(d, w / lw) / lw;
                return Math.Abs(fi - Math.Round(fi)) * lu < NodeTol && Math.Abs(fj - Math.Round(fj)) * lw < NodeTol;
            }
            // Linear grids check the distance to every node.
            foreach (GridNode n in grid.Nodes)
                if (Vec2.Distance(n.Point, p) < NodeTol) return true;
            return false;
        }

        private static int NearestCol(CartogramGrid grid, Vec2 p)
        {
            if (grid.Kind == GridKind.Area && grid.Cols > 0)
            {
                Vec2 o = grid.Node(0, 0).Point;
                Vec2 u = grid.Node(1, 0).Point - o;
                double l = u.Length;
                // Floor of the fractional column index. With a 20 m step, 45 m along u gives
                // column 2. A point on the last grid line gives Cols, which is clamped to Cols-1.
                int i = (int)Math.Floor(Vec2.Dot(p - o, u / l) / l);
                return Math.Max(0, Math.Min(grid.Cols - 1, i));
            }
            int best = 0;
            double bd = double.MaxValue;
            foreach (GridNode n in grid.Nodes)
            {
                double d = (n.Point - p).LengthSquared;
                if (d < bd) { bd = d; best = n.Col; }
            }
            // The nearest node's column is clamped, so nodes on the last grid line map to the last
            // cell column.
            return Math.Max(0, Math.Min(grid.Cols - 1, best));
        }

        /// <summary>Хэш занятых точек: проверка соседей в радиусе R без перебора всех точек.</summary>
        private sealed class SpatialSet
        {
            private readonly double _r;
            /// <summary>
            /// The cell size equals the radius, so any point closer than R lies in the 3×3 block of
            /// cells around the query cell.
            /// </summary>
            private readonly Dictionary<(long, long), List<Vec2>> _cells = new();

            public SpatialSet(double r) => _r = r;

            private (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / _r), (long)Math.Floor(p.Y / _r));

            public void Add(Vec2 p)
            {
                (long x, long y) = Key(p);
                if (!_cells.TryGetValue((x, y), out var list)) _cells[(x, y)] = list = new List<Vec2>(2);
                list.Add(p);
            }

            public bool HasNear(Vec2 p)
            {
                (long x, long y) = Key(p);
                for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                {
                    if (!_cells.TryGetValue((x + dx, y + dy), out var list)) continue;
                    foreach (Vec2 q in list)
                        if (Vec2.Distance(p, q) < _r) return true;
                }
                return false;
            }
        }
    }
}
