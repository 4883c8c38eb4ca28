using System;
using System.Collections.Generic;
using System.Globalization;
using Obbeto.Core.Geometry;

namespace Obbeto.Core.Grid
{
    /// <summary>
    /// Построение сетки картограммы: площадной (повёрнутые прямоугольники)
    /// и линейной (вдоль оси по пикетам и смещениям).
    /// </summary>
    public static class GridBuilder
    {
        /// <summary>
        /// Площадная сетка: прямоугольники со сторонами <paramref name="stepX"/>/<paramref name="stepY"/>,
        /// развёрнутые на <paramref name="angle"/> вокруг <paramref name="basePoint"/>.
        /// Узлы сетки лежат в точках basePoint + (i*stepX, j*stepY), повёрнутых на angle.
        /// </summary>
        public static CartogramGrid BuildArea(BBox domainBounds, IEnumerable<Vec2> domainPoints, Vec2 basePoint, double angle, double stepX, double stepY)
        {
            if (stepX <= 0 || stepY <= 0) throw new ArgumentException("Шаг сетки должен быть больше нуля.");

            // размах области в локальных осях сетки
            var minU = double.MaxValue;
            var minV = double.MaxValue;
            var maxU = double.MinValue;
            var maxV = double.MinValue;
            var hasPoints = false;
            foreach (var p in domainPoints)
            {
                // Rotating by -angle measures the extent along the grid's own axes.
                var local = (p - basePoint).Rotate(-angle);
                minU = Math.Min(minU, local.X);
                maxU = Math.Max(maxU, local.X);
                minV = Math.Min(minV, local.Y);
                maxV = Math.Max(maxV, local.Y);
                hasPoints = true;
            }
            if (!hasPoints)
            {
                if (domainBounds.IsEmpty) throw new ArgumentException("Пустая область картограммы.");
                // With no points, the extent comes from the four corners of the bounding box.
                foreach (var p in new[] { new Vec2(domainBounds.MinX, domainBounds.MinY), new Vec2(domainBounds.MaxX, domainBounds.MinY),
                                          new Vec2(domainBounds.MaxX, domainBounds.MaxY), new Vec2(domainBounds.MinX, domainBounds.MaxY) })
                {
                    var local = (p - basePoint).Rotate(-angle);
                    minU = Math.Min(minU, local.X);
                    maxU = Math.Max(maxU, local.X);
                    minV = Math.Min(minV, local.Y);
                    maxV = Math.Max(maxV, local.Y);
                }
            }

            // The 1e-7 slack keeps a bound lying on a grid line from adding an empty column or
            // row. For example, minU/stepX = 2.99999999995 floors to 3, not 2.
            var i0 = (int)Math.Floor(minU / stepX + 1e-7);
            var i1 = (int)Math.Ceiling(maxU / stepX - 1e-7);
            var j0 = (int)Math.Floor(minV / stepY + 1e-7);
            var j1 = (int)Math.Ceiling(maxV / stepY - 1e-7);

            // хотя бы одна ячейка по каждой оси
            if (i1 <= i0) i1 = i0 + 1;
            if (j1 <= j0) j1 = j0 + 1;
            // Multiplied as long so a huge extent cannot overflow int before the limit check.
            var count = (long)(i1 - i0) * (j1 - j0);
            if (count > 2_000_000) throw new InvalidOperationException($"Слишком много квадратов ({count:N0}). Увеличьте шаг сетки или уменьшите область.");

            var grid = new CartogramGrid
            {
                Kind = GridKind.Area,
                Cols = i1 - i0,
                Rows = j1 - j0,
                Angle = angle,
                OriginI = i0,
                OriginJ = j0
            };

            // Nodes are stored row-major with (Cols+1) per row, so the index is Row*(Cols+1)+Col.
            // AddCells relies on this layout.
            for (var j = j0; j <= j1; j++)
            {
                for (var i = i0; i <= i1; i++)
                {
                    grid.Nodes.Add(new GridNode
                    {
                        Index = grid.Nodes.Count,
                        Col = i - i0,
                        Row = j - j0,
                        Point = basePoint + new Vec2(i * stepX, j * stepY).Rotate(angle)
                    });
                }
            }

            var columnDir = new Vec2(1, 0).Rotate(angle); // вдоль оси колонок к следующей колонке
            for (var c = 0; c < grid.Cols; c++)
            {
                grid.ColumnDirections.Add(columnDir);
                grid.ColumnLabels.Add((c + 1).ToString(CultureInfo.InvariantCulture));
            }

            AddCells(grid);
            return grid;
        }

        /// <summary>
        /// Линейная сетка: колонки — между соседними пикетами, строки — между
        /// смещениями <paramref name="offsets"/>. Узлы ставит <paramref name="map"/>
        /// по паре (пикет, смещение).
        /// </summary>
        public static CartogramGrid BuildLinear(Func<double, double, Vec2> map, IReadOnlyList<double> stations, IReadOnlyList<double> offsets,
                                                Func<double, string> stationLabel = null)
        {
            if (stations.Count < 2 || offsets.Count < 2) throw new ArgumentException("Нужно минимум два пикета и два смещения.");
            var grid = new CartogramGrid { Kind = GridKind.Linear, Cols = stations.Count - 1, Rows = offsets.Count - 1 };

            // ряд 0 — последнее смещение списка
            for (var r = 0; r < offsets.Count; r++)
                for (var c = 0; c < stations.Count; c++)
                    grid.Nodes.Add(new GridNode { Index = grid.Nodes.Count, Col = c, Row = r, Point = map(stations[c], offsets[offsets.Count - 1 - r]) });

            for (var c = 0; c < grid.Cols; c++)
            {
                // The column direction is taken at offset 0, between the column's two stations.
                var a = map(stations[c], 0);
                var b = map(stations[c + 1], 0);
                grid.ColumnDirections.Add((b - a).Normalized());
                var s = stations[c];
                // The label is the column's starting station, formatted "0.00" unless stationLabel
                // is given.
                grid.ColumnLabels.Add(stationLabel != null ? stationLabel(s) : s.ToString("0.00", CultureInfo.InvariantCulture));
            }

            AddCells(grid);
            return grid;
        }

        /// <summary>
        /// Каждая четвёрка уже расставленных узлов становится ячейкой в порядке
        /// (col0,row0),(col1,row0),(col1,row1),(col0,row1); при отрицательной
        /// площади порядок обращается, так что ячейка всегда идёт против часовой.
        /// </summary>
        static void AddCells(CartogramGrid grid)
        {
            var w = grid.Cols + 1;
            for (var r = 0; r < grid.Rows; r++)
            {
                for (var c = 0; c < grid.Cols; c++)
                {
                    // For Cols = 2 (w = 3), the cell at r = 1, c = 1 uses nodes 4, 5, 8, 7.
                    var nodes = new[] { r * w + c, r * w + c + 1, (r + 1) * w + c + 1, (r + 1) * w + c };
                    var corners = new[] { grid.Nodes[nodes[0]].Point, grid.Nodes[nodes[1]].Point, grid.Nodes[nodes[2]].Point, grid.Nodes[nodes[3]].Point };
                    if (PolygonOps.SignedArea(corners) < 0)
                    {
                        // Both arrays are reversed together so Nodes[k] stays the node at
                        // Corners[k].
                        Array.Reverse(nodes);
                        Array.Reverse(corners);
                    }
                    grid.Cells.Add(new GridCell { Index = grid.Cells.Count, Col = c, Row = r, Nodes = nodes, Corners = corners });
                }
            }
        }

        /// <summary>
        /// Значения от начала до конца с указанным шагом (при <paramref name="snapToStep"/>
        /// промежуточные кратны шагу), плюс конец, если он не совпал с последним значением.
        /// </summary>
        public static List<double> Range(double start, double end, double step, bool snapToStep = true)
        {
            if (step <= 0) throw new ArgumentException("Шаг должен быть больше нуля.");
            if (end < start) { var t = start; start = end; end = t; }
            var values = new List<double> { start };
            // With snapping, the first step is the next multiple above start: start 3.2, step 1
            // gives 4. The 1e-9 slack makes start 3.0 also give 4 rather than repeat 3.
            var first = snapToStep ? (Math.Floor(start / step + 1e-9) * step + step) : start + step;
            // The 1e-6 margin keeps a value almost equal to end from appearing next to end itself.
            // For example, Range(3.2, 6.5, 1) gives 3.2, 4, 5, 6, 6.5.
            for (var v = first; v < end - 1e-6; v += step) values.Add(v);
            // When start equals end, the result is the single value start.
            if (end - values[values.Count - 1] > 1e-6) values.Add(end);
            return values;
        }
    }
}
