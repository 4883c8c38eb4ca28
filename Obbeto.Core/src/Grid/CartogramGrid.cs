/*
 * Describes a rectangular cartogram grid. Nodes and cells are kept in flat row-major lists, and
 * lookups turn a column and row into a list index. Nodes form a (Cols + 1) by (Rows + 1) lattice
 * around Cols by Rows cells, and each cell refers to its corner nodes by node index.
 */
using System.Collections.Generic;
using Obbeto.Core.Geometry;

namespace Obbeto.Core.Grid
{
    public sealed class GridNode
    {
        public int Index { get; internal set; }
        public int Col { get; internal set; }
        public int Row { get; internal set; }
        public Vec2 Point { get; internal set; }
    }

    public sealed class GridCell
    {
        public int Index { get; internal set; }
        public int Col { get; internal set; }
        public int Row { get; internal set; }
        /// <summary>Четыре угловых узла: SW, SE, NE, NW.</summary>
        public int[] Nodes { get; internal set; }
        /// <summary>Угловые точки контура ячейки.</summary>
        public Vec2[] Corners { get; internal set; }

        /// <summary>
        /// Takes the arithmetic mean of the corner points. For a general quadrilateral this is the
        /// average of its vertices, not its area centroid. An empty Corners array gives NaN (0 /
        /// 0).
        /// </summary>
        public Vec2 Center
        {
            get
            {
                double sx = 0, sy = 0;
                foreach (var p in Corners)
                {
                    sx += p.X;
                    sy += p.Y;
                }

                return new Vec2(sx / Corners.Length, sy / Corners.Length);
            }
        }
    }

    /// <summary>
    /// Прямоугольная сетка картограммы.
    /// </summary>
    public sealed class CartogramGrid
    {
        public GridKind Kind { get; internal set; }
        /// <summary>Число столбцов сетки.</summary>
        public int Cols { get; internal set; }
        public int Rows { get; internal set; }
        /// <summary>Сквозной индекс I левого столбца сетки.</summary>
        public int OriginI { get; internal set; }
        public int OriginJ { get; internal set; }
        /// <summary>Дирекционный угол оси столбцов, рад.</summary>
        public double Angle { get; internal set; }
        /// <summary>Единичные векторы направлений столбцов.</summary>
        public List<Vec2> ColumnDirections { get; } = new List<Vec2>();
        /// <summary>Подписи столбцов.</summary>
        public List<string> ColumnLabels { get; } = new List<string>();
        public List<GridNode> Nodes { get; } = new List<GridNode>();
        public List<GridCell> Cells { get; } = new List<GridCell>();

        /// <summary>
        /// Each row of Nodes holds Cols + 1 entries. With Cols = 3, node (2, 1) is at 1 * 4 + 2 =
        /// 6. Unlike CellAt, there is no range check here.
        /// </summary>
        public GridNode Node(int col, int row) => Nodes[row * (Cols + 1) + col];

        /// <summary>
        /// Returns null for any column or row outside the grid, so callers can probe neighbours at
        /// the edges without their own checks. Inside the grid, cells are row-major with Cols per
        /// row.
        /// </summary>
        public GridCell CellAt(int col, int row)
        {
            if (col < 0 || row < 0 || col >= Cols || row >= Rows)
                return null;
            return Cells[row * Cols + col];
        }
    }
}
