/*
 * Checks GridBuilder, CellGroups and GridPieces on small grids whose nodes, cell indices and areas
 * are traced by hand. Area grids come from bounds and points in rotated axes, linear grids from
 * stations and offsets through a mapping function. Cells are numbered row × Cols + col from the
 * grid origin. Cell groups are merged, split, written as i,j grid indices and normalized against
 * the pieces a domain leaves in each cell, and narrow pieces get a proposed neighbour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obbeto.Core.Calculation;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;
using Xunit;

namespace Obbeto.Core.Tests
{
    public class GridTests
    {
        static void Near(Vec2 expected, Vec2 actual) => Assert.True(Vec2.Distance(expected, actual) < 1e-9, $"{actual.X};{actual.Y}");

        static List<Vec2> Box(double x0, double y0, double x1, double y1) =>
            new List<Vec2> { new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1) };

        [Fact]
        public void BuildAreaCoversTheExtentInRotatedAxes()
        {
            // Turned by 90°: local u = y in [0,10], v = -x in [-45,-3] -> 1 column, rows j = -5..-1.
            var grid = GridBuilder.BuildArea(BBox.Empty, Box(3, 0, 45, 10), Vec2.Zero, Math.PI / 2, 20, 10);
            // Rows of 10 m over v in [-45,-3] run j = -5..-1, so OriginJ is -5 and Rows 5.
            Assert.Equal((GridKind.Area, 1, 5, 0, -5), (grid.Kind, grid.Cols, grid.Rows, grid.OriginI, grid.OriginJ));
            // Node (0,0) is u = 0, v = -50, which maps to (50,0); node (1,5) is u = 20, v = 0,
            // which maps to (0,20).
            Near(new Vec2(50, 0), grid.Node(0, 0).Point);
            Near(new Vec2(50, 20), grid.Node(1, 0).Point);
            Near(new Vec2(0, 20), grid.Node(1, 5).Point);
            Near(new Vec2(0, 1), grid.ColumnDirections.Single());
            Assert.Equal("1", grid.ColumnLabels.Single());
            // Each cell is 20 by 10, and its positive signed area shows counterclockwise corners
            // even when the grid is turned.
            Assert.All(grid.Cells, c => Assert.Equal(200, PolygonOps.SignedArea(c.Corners), 9));

            // Without points the bounds' corners give the extent; bounds on grid lines add no empty column.
            var plain = GridBuilder.BuildArea(new BBox(0, 0, 40, 20), Enumerable.Empty<Vec2>(), Vec2.Zero, 0, 20, 20);
            Assert.Equal((2, 1), (plain.Cols, plain.Rows));
            Assert.Throws<ArgumentException>(() => GridBuilder.BuildArea(BBox.Empty, Enumerable.Empty<Vec2>(), Vec2.Zero, 0, 20, 20));
        }

        [Fact]
        public void BuildLinearPutsTheLastOffsetInRowZeroAndTurnsCellsCounterclockwise()
        {
            // The identity mapping makes station the x and offset the y.
            var grid = GridBuilder.BuildLinear((s, o) => new Vec2(s, o), new[] { 0.0, 20, 50 }, new[] { -10.0, 0, 10 });
            Assert.Equal((GridKind.Linear, 2, 2), (grid.Kind, grid.Cols, grid.Rows));
            // Row 0 lies at the last offset, 10, and node (2,2) at station 50, offset -10.
            Near(new Vec2(0, 10), grid.Node(0, 0).Point);
            Near(new Vec2(50, -10), grid.Node(2, 2).Point);
            // Columns are labelled by their start station with two decimals, so station 50 gets no
            // label.
            Assert.Equal(new[] { "0.00", "20.00" }, grid.ColumnLabels);
            Near(new Vec2(1, 0), grid.ColumnDirections[1]);
            var cell = grid.CellAt(1, 0);
            // Cell (1,0) spans stations 20..50 and offsets 10..0, 30 × 10 = 300. The area is
            // positive, so the corners run counterclockwise, in the order of the cell's nodes.
            Assert.Equal(300, PolygonOps.SignedArea(cell.Corners), 9);
            for (var k = 0; k < 4; k++) Assert.Equal(grid.Nodes[cell.Nodes[k]].Point, cell.Corners[k]);
            Assert.Throws<ArgumentException>(() => GridBuilder.BuildLinear((s, o) => Vec2.Zero, new[] { 0.0 }, new[] { 0.0, 1 }));
        }

        [Theory]
        [InlineData(3.2, 6.5, 1, true, new[] { 3.2, 4, 5, 6, 6.5 })]
        [InlineData(6.5, 3.2, 1, true, new[] { 3.2, 4, 5, 6, 6.5 })]
        [InlineData(3.0, 5.0, 1, true, new[] { 3.0, 4, 5 })]
        [InlineData(0.5, 2.0, 1, false, new[] { 0.5, 1.5, 2 })]
        [InlineData(2.0, 2.0, 1, true, new[] { 2.0 })]
        public void RangeSnapsInnerValuesToTheStep(double start, double end, double step, bool snap, double[] expected)
        {
            // Ends are kept and sorted ascending. With snap, inner values fall on multiples of
            // step (4, 5, 6 between 3.2 and 6.5); without it they step from the start (1.5 after
            // 0.5). An end on the step is not repeated, and equal ends give one value.
            var values = GridBuilder.Range(start, end, step, snap);
            Assert.Equal(expected.Length, values.Count);
            for (var i = 0; i < expected.Length; i++) Assert.Equal(expected[i], values[i], 9);
        }

        // 3 x 2 cells of 20 m, OriginI = -1: cell index = row * 3 + col.
        static CartogramGrid Grid3x2() => GridBuilder.BuildArea(BBox.Empty, new[] { new Vec2(-15, 5), new Vec2(35, 35) }, Vec2.Zero, 0, 20, 20);

        [Fact]
        public void CellGroupsMergeSplitAndRoundTrip()
        {
            // The points span u -15..35 and v 5..35, giving columns i = -1..1 and rows j = 0..1.
            var grid = Grid3x2();
            var groups = new CellGroups();
            // Merging {1,4} joins the group holding 1, while {5,5} is one cell and makes no group.
            groups.Merge(new[] { 0, 1 });
            groups.Merge(new[] { 1, 4 });
            groups.Merge(new[] { 5, 5 });
            Assert.Equal(1, groups.Count);
            Assert.True(groups.SameGroup(0, 4));
            Assert.False(groups.IsGrouped(5));
            Assert.Equal(new[] { 0, 1, 4 }, groups.Members(4).OrderBy(c => c));

            var text = groups.Serialize(grid);
            // Cell 0 is written as (-1,0), cell 1 as (0,0), and cell 4, row 1 column 1, as (0,1).
            Assert.Equal("-1,0;0,0;0,1", text);
            Assert.Equal(new[] { 0, 1, 4 }, CellGroups.Parse(text, grid).Members(0).OrderBy(c => c));

            // Split removes the whole group holding 4; a second call finds none.
            Assert.True(groups.Split(4));
            Assert.False(groups.Split(4));
            Assert.Equal(0, groups.Count);

            // Malformed tokens and cells outside the grid drop out; groups sharing a cell join.
            var parsed = CellGroups.Parse("-1,0;0,0|0,0;1,0|x;9,9;1,1", grid);
            // '|' separates groups and ';' cells. The first two groups, {0,1} and {1,2}, join on
            // cell 1. In the third, x is malformed, 9,9 is outside, and 1,1 (cell 5) alone makes
            // no group.
            Assert.Equal(1, parsed.Count);
            Assert.Equal(new[] { 0, 1, 2 }, parsed.Members(2).OrderBy(c => c));
        }

        [Fact]
        public void NormalizeDropsLostCellsAndSplitsDisconnectedGroups()
        {
            var grid = Grid3x2();
            var groups = new CellGroups();
            groups.Merge(new[] { 0, 1, 2 });
            groups.Merge(new[] { 3, 4, 5 });
            var pieces = new[] { 0, 2, 3, 4 }.ToDictionary(c => c, c => new GridPiece());
            Func<int, int, bool> adjacent = (a, b) => GridPieces.Neighbors(grid, a).Contains(b);

            // Cells 1 and 5 have no piece, so {0,2} is left unconnected and dissolves, while {3,4}
            // stays. A second pass returns 0 and changes nothing.
            Assert.Equal(2, groups.Normalize(pieces, adjacent));
            Assert.Equal(1, groups.Count);
            Assert.False(groups.IsGrouped(0));
            Assert.Equal(new[] { 3, 4 }, groups.Members(3).OrderBy(c => c));
            Assert.Equal(0, groups.Normalize(pieces, adjacent));
        }

        [Fact]
        public void PiecesAndSmallPieceProposals()
        {
            // Domain [0,23]x[0,20] and an island [35,37]x[2,4] on a 10 m grid: column 2 holds 3 m slivers.
            var domain = DomainBuilder.Build(new[] { Box(0, 0, 23, 20), Box(35, 2, 37, 4) }, null, null, null, false);
            // The bounds [0,37]x[0,20] give 4 columns and 2 rows, so cell = row × 4 + col; cell 7
            // holds no domain.
            var grid = GridBuilder.BuildArea(Clip.Bounds(domain), Enumerable.Empty<Vec2>(), Vec2.Zero, 0, 10, 10);
            var pieces = GridPieces.Compute(grid, domain);

            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6 }, pieces.Keys.OrderBy(c => c));
            Assert.True(pieces[0].IsFull);
            Assert.False(pieces[2].IsFull);
            // Cell 2 keeps [20,23]x[0,10]: area 30, 3 m wide in u and 10 m in v.
            Assert.Equal((30.0, 3.0, 10.0), (Math.Round(pieces[2].Area, 9), Math.Round(pieces[2].WidthU, 9), Math.Round(pieces[2].WidthV, 9)));
            // (25,15) lies in cell 6's square but outside the domain, so it gives -1.
            Assert.Equal(6, GridPieces.CellAt(grid, pieces, new Vec2(22, 15)));
            Assert.Equal(-1, GridPieces.CellAt(grid, pieces, new Vec2(25, 15)));

            var groups = new CellGroups();
            groups.Merge(new[] { 5, 6 });
            // Cell 6 is as narrow as cell 2 but is grouped with 5, and it yields no proposal.
            var proposals = GridPieces.ProposeSmall(grid, domain, pieces, groups, 5, out var orphans);
            // Cell 2 borders cell 1 along 10 m and grouped cell 6 along 3 m; the island (cell 3) touches no piece inside the domain.
            var p = Assert.Single(proposals);
            Assert.Equal((2, 1, 10.0), (p.Small, p.Target, Math.Round(p.Shared, 9)));
            Assert.Equal(new[] { 3 }, orphans);
        }
    }
}
