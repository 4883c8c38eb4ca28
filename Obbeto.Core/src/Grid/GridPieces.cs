/*
 * Clips every grid cell against the mosaic domain with Clipper2 to get per-cell pieces, then
 * answers questions about those pieces: side neighbours, how much of a shared edge lies inside the
 * domain, which piece holds a point, and which small pieces could join a neighbour. Compute builds
 * the dictionary keyed by cell index that CellAt, ProposeSmall and UnmergedSmall read. The
 * CellGroups instance decides which edges Lines leaves out and which small pieces are already
 * settled. Lines can collect the omitted edges into a list that OnHidden later tests points
 * against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Obbeto.Core.Geometry;

namespace Obbeto.Core.Grid
{
    /// <summary>
    /// Фрагменты сетки, попавшие внутрь мозаики.
    /// </summary>
    public static class GridPieces
    {
        /// <summary>
        /// A null or empty domain gives an empty dictionary, and pieces with area at most 1e-8 are
        /// dropped, so only cells with a real share of the domain get a key.
        /// </summary>
        public static Dictionary<int, GridPiece> Compute(CartogramGrid grid, PathsD domain)
        {
            var result = new Dictionary<int, GridPiece>();
            if (domain == null || domain.Count == 0) return result;
            var domainBounds = Clip.Bounds(domain);

            foreach (var cell in grid.Cells)
            {
                var cb = PolygonOps.Bounds(cell.Corners);
                if (!cb.Intersects(domainBounds)) continue;
                // RectClip trims the domain to the cell's bounding box first, so the exact
                // intersection below works on far fewer vertices.
                var prepared = Clip.RectClip(cb, domain);
                if (prepared.Count == 0) continue;
                var subject = new PathsD { Clip.ToPath(cell.Corners) };
                var region = Clip.Intersect(subject, prepared);
                var a = Clip.Area(region);
                if (a <= 1e-8) continue;
                var cellArea = Math.Abs(PolygonOps.SignedArea(cell.Corners));
                // границы в локальных осях ячейки: размеры фрагмента вдоль
                // её сторон (оси могут быть повёрнуты)
                var origin = cell.Corners[0];
                // Corners 1 and 3 are the two neighbours of corner 0 in the order AddCells stores,
                // so projecting onto them measures the piece along the cell's own sides, which
                // matters when the grid is rotated.
                var u = (cell.Corners[1] - origin).Normalized();
                var v = (cell.Corners[3] - origin).Normalized();
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (var path in region)
                {
                    foreach (var pt in path)
                    {
                        var local = new Vec2(pt.x, pt.y) - origin;
                        var cu = Vec2.Dot(local, u);
                        var cv = Vec2.Dot(local, v);
                        minU = Math.Min(minU, cu);
                        maxU = Math.Max(maxU, cu);
                        minV = Math.Min(minV, cv);
                        maxV = Math.Max(maxV, cv);
                    }
                }

                // IsFull uses a relative tolerance: for a cell of area 100 the piece must be
                // within 1e-5 of it, while cells under area 1 get the absolute 1e-7.
                result[cell.Index] = new GridPiece
                {
                    Cell = cell.Index,
                    Region = region,
                    Area = a,
                    IsFull = Math.Abs(a - cellArea) <= 1e-7 * Math.Max(1, cellArea),
                    WidthU = maxU - minU,
                    WidthV = maxV - minV
                };
            }
            return result;
        }

        /// <summary>Соседи по сторонам (не по углу — смежные через общее ребро).</summary>
        public static IEnumerable<int> Neighbors(CartogramGrid grid, int cellIndex)
        {
            var cell = grid.Cells[cellIndex];
            // Only the four side offsets are tried; positions off the grid give null from CellAt
            // and are skipped, but cells with no piece are still returned.
            foreach (var (du, dv) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                var n = grid.CellAt(cell.Col + du, cell.Row + dv);
                if (n != null) yield return n.Index;
            }
        }

        /// <summary>Общее ребро двух соседних ячеек.</summary>
        public static (Vec2 P, Vec2 Q)? SharedEdge(CartogramGrid grid, int a, int b)
        {
            var na = grid.Cells[a].Nodes;
            var common = grid.Cells[b].Nodes.Where(n => na.Contains(n)).ToList();
            // Side neighbours share exactly two node indices; a diagonal neighbour shares one and
            // gets null here.
            if (common.Count != 2) return null;
            return (grid.Nodes[common[0]].Point, grid.Nodes[common[1]].Point);
        }

        /// <summary>
        /// Длина общей границы двух ячеек ВНУТРИ мозаики: та часть общего ребра,
        /// что попала в область.
        /// </summary>
        public static double SharedLength(CartogramGrid grid, PathsD domain, int a, int b)
        {
            var edge = SharedEdge(grid, a, b);
            if (edge == null) return 0;
            var seg = new PathsD { new PathD { new PointD(edge.Value.P.X, edge.Value.P.Y), new PointD(edge.Value.Q.X, edge.Value.Q.Y) } };
            // ClipOpen keeps only the parts of the open segment inside the domain, so for an edge
            // of length 10 with 4 units outside the sum below is 6.
            var inside = Clip.ClipOpen(seg, domain);
            double len = 0;
            foreach (var path in inside)
                for (var i = 1; i < path.Count; i++)
                    len += Math.Sqrt(Sq(path[i].x - path[i - 1].x) + Sq(path[i].y - path[i - 1].y));
            return len;
        }

        static double Sq(double v) => v * v;

        /// <summary>
        /// В каком фрагменте лежит точка. Точка на границе фрагмента относится
        /// к первому из них. Возвращает индекс ячейки или -1 (точка вне мозаики).
        /// </summary>
        public static int CellAt(CartogramGrid grid, IReadOnlyDictionary<int, GridPiece> pieces, Vec2 p)
        {
            var pt = new PointD(p.X, p.Y);
            // For a point on a boundary, the enumeration order of the dictionary decides which
            // piece counts as first.
            foreach (var piece in pieces.Values)
            {
                var cb = PolygonOps.Bounds(grid.Cells[piece.Cell].Corners);
                if (p.X < cb.MinX - 1e-6 || p.X > cb.MaxX + 1e-6 || p.Y < cb.MinY - 1e-6 || p.Y > cb.MaxY + 1e-6) continue;
                bool inside = false;
                foreach (var path in piece.Region)
                {
                    // A point lying on any path returns at once; otherwise each path containing it
                    // flips the flag, so a point inside an outer ring and also inside a hole ends
                    // up outside.
                    var loc = Clipper.PointInPolygon(pt, path, 2);
                    if (loc == PointInPolygonResult.IsOn) return piece.Cell;
                    if (loc == PointInPolygonResult.IsInside) inside = !inside;
                }
                if (inside) return piece.Cell;
            }
            return -1;
        }

        /// <summary>
        /// Мелкие фрагменты (MinSide ниже порога) — предложение объединить
        /// с соседом. Сами ничего не трогают: это только предложение.
        /// </summary>
        public static List<MergeProposal> ProposeSmall(CartogramGrid grid, PathsD domain,
                                                       IReadOnlyDictionary<int, GridPiece> pieces,
                                                       CellGroups groups, double minSide,
                                                       out List<int> orphans)
        {
            orphans = new List<int>();
            var proposals = new List<MergeProposal>();
            if (minSide <= 0) return proposals;
            // The 1e-9 margin keeps a side that equals the threshold up to rounding from being
            // counted as small.
            bool small(int c) => pieces.TryGetValue(c, out var p) && p.MinSide < minSide - 1e-9;

            foreach (var piece in pieces.Values.OrderBy(p => p.Cell))
            {
                // Grouped cells are already settled, and walking pieces in ascending cell order
                // keeps the list of proposals repeatable.
                if (!small(piece.Cell) || groups.IsGrouped(piece.Cell)) continue;
                MergeProposal best = null;
                var bestKey = double.MinValue;
                foreach (var n in Neighbors(grid, piece.Cell))
                {
                    if (!pieces.TryGetValue(n, out _)) continue;
                    var border = SharedLength(grid, domain, piece.Cell, n);
                    // A neighbour touching only outside the mosaic gets no proposal even if its
                    // piece exists.
                    if (border <= 1e-6) continue; // общего участка внутри мозаики нет
                    // если у соседа группа, считаем её площадь целиком
                    var groupArea = groups.Members(n).Sum(m => pieces.TryGetValue(m, out var p) ? p.Area : 0);
                    var bigger = !small(n) || groups.IsGrouped(n);
                    // прежде всего — длина общего участка, затем крупность соседа
                    // и площадь его группы
                    var key = border * 1e6 + (bigger ? 100000 : 0) + Math.Min(groupArea, 99999);
                    // Equal keys keep the earlier neighbour, in the order +col, -col, +row, -row.
                    if (key <= bestKey) continue;
                    bestKey = key;
                    best = new MergeProposal { Small = piece.Cell, Target = n, Shared = border };
                }
                // A small piece with no usable neighbour goes to orphans instead.
                if (best != null) proposals.Add(best);
                else orphans.Add(piece.Cell);
            }
            return proposals;
        }

        /// <summary>Мелкие ячейки, не вошедшие ни в одну группу.</summary>
        public static List<int> UnmergedSmall(IReadOnlyDictionary<int, GridPiece> pieces, CellGroups groups, double minSide)
        {
            // Same smallness test as ProposeSmall, without looking at neighbours.
            if (minSide <= 0) return new List<int>();
            return pieces.Values
                .Where(p => p.MinSide < minSide - 1e-9 && !groups.IsGrouped(p.Cell))
                .Select(p => p.Cell)
                .OrderBy(c => c)
                .ToList();
        }

        /// <summary>Линии сетки без рёбер между ячейками одной группы.</summary>
        public static PathsD Lines(CartogramGrid grid, CellGroups groups, List<(Vec2 P, Vec2 Q)> hidden = null)
        {
            // A null cell is never in a group, so edges on the outer border of the grid are always
            // drawn.
            bool same(GridCell x, GridCell y) => x != null && y != null && groups.SameGroup(x.Index, y.Index);
            var lines = new PathsD();

            // Где ячейка объединена со своей соседкой, общее ребро между ними
            // не рисуется, иначе в объединённой области оставались бы следы
            // бывших ячеек. Скрытые рёбра запоминаются в hidden.
            void Emit(int count, Func<int, Vec2> node, Func<int, bool> visible)
            {
                // Consecutive visible edges are joined into one polyline; a hidden edge ends the
                // current one.
                PathD current = null;
                for (var t = 0; t < count; t++)
                {
                    if (visible(t))
                    {
                        if (current == null) { var a = node(t); current = new PathD { new PointD(a.X, a.Y) }; }
                        var b = node(t + 1);
                        current.Add(new PointD(b.X, b.Y));
                    }
                    else
                    {
                        hidden?.Add((node(t), node(t + 1)));
                        if (current != null) { lines.Add(current); current = null; }
                    }
                }
                if (current != null) lines.Add(current);
            }

            for (var r = 0; r <= grid.Rows; r++)
                Emit(grid.Cols, t => grid.Node(t, r).Point, t => !same(grid.CellAt(t, r - 1), grid.CellAt(t, r)));
            for (var c = 0; c <= grid.Cols; c++)
                Emit(grid.Rows, t => grid.Node(c, t).Point, t => !same(grid.CellAt(c - 1, t), grid.CellAt(c, t)));
            return lines;
        }

        /// <summary>
        /// Лежит ли точка на одном из скрытых рёбер (с допуском <paramref name="tol"/>).
        /// </summary>
        public static bool OnHidden(List<(Vec2 P, Vec2 Q)> hidden, Vec2 p, double tol = 1e-4)
        {
            foreach (var (a, b) in hidden)
            {
                var d = b - a;
                var len2 = d.LengthSquared;
                // Zero-length edges are skipped to avoid dividing by zero.
                if (len2 <= 0) continue;
                var t = Vec2.Dot(p - a, d) / len2;
                // The projection parameter must fall on the segment, so a point near the extension
                // of an edge beyond its ends does not count.
                if (t < -1e-9 || t > 1 + 1e-9) continue;
                if (Vec2.Distance(a + d * t, p) < tol) return true;
            }
            return false;
        }
    }
}
