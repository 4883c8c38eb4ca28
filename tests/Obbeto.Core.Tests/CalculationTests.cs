/*
 * Checks the cartogram volume calculation on planes whose volumes can be integrated by hand. Each
 * test builds surfaces with Rect, a domain with DomainBuilder.Build and a 20 m grid through Input,
 * then runs CartogramCalculator.Calculate. It compares totals, areas, zero lines and boundary
 * labels with the numbers traced in the comments. On the plane test every method, transition
 * formula, grid origin and hole case must give the same volumes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clipper2Lib;
using Obbeto.Core.Calculation;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;
using Obbeto.Core.Surfaces;
using Xunit;

namespace Obbeto.Core.Tests
{
    public class CalculationTests
    {
        // Existing ground z = 0, proposed z = 0.1x - 1 over [0,40]x[0,20]: zero line x = 10,
        // fill = 20·∫(0.1x-1)dx over [10,40] = 900, cut = 20·∫(1-0.1x)dx over [0,10] = 100.
        static Tin Rect(double x1, double y1, Func<double, double, double> z, double x0 = 0, double y0 = 0) =>
            new Tin(new[] { new Vec3(x0, y0, z(x0, y0)), new Vec3(x1, y0, z(x1, y0)), new Vec3(x1, y1, z(x1, y1)), new Vec3(x0, y1, z(x0, y1)) },
                    new[] { 0, 1, 3, 1, 2, 3 });

        /// <summary>
        /// Rect gives the SW, SE, NE and NW vertices heights from z, and its triangles 0-1-3 and
        /// 1-2-3 share the SE-NW diagonal. Flat and Tilted both span [0,40]x[0,20], so they overlap
        /// fully.
        /// </summary>
        static readonly Tin Flat = Rect(40, 20, (x, y) => 0);
        static readonly Tin Tilted = Rect(40, 20, (x, y) => 0.1 * x - 1);

        static List<Vec2> Box(double x0, double y0, double x1, double y1) =>
            new List<Vec2> { new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1) };

        /// <summary>
        /// The grid uses the domain's bounds and outline points, rotation 0 and 20 m cells with
        /// lines through (baseX, baseY); baseX -5 puts the column lines at x = -5, 15, 35, 55.
        /// </summary>
        static CalcInput Input(PathsD domain, Tin existing, Tin proposed, double baseX, double baseY, VolumeMethod method, TransitionFormula transition) =>
            new CalcInput
            {
                Existing = existing,
                Proposed = proposed,
                Domain = domain,
                Grid = GridBuilder.BuildArea(Clip.Bounds(domain), Clip.ToLists(domain).SelectMany(p => p), new Vec2(baseX, baseY), 0, 20, 20),
                Options = new CalcOptions { Method = method, Transition = transition }
            };

        [Fact]
        public void DomainBuilderClipsOutlineToSurfacesAndCutsHoles()
        {
            var outline = new[] { Box(-10, 0, 50, 20) };
            var holes = new[] { Box(25, 5, 35, 15) };
            // The outline covers 1200 m², but the surfaces cover only [0,40]x[0,20]. Clipped to
            // them it leaves 800 - 100 for the hole = 700. With false the outline stays whole,
            // 1200 - 100 = 1100. With no outline the surfaces' 800 m² overlap becomes the domain.
            Assert.Equal(700, Clip.Area(DomainBuilder.Build(outline, holes, Flat, Tilted)), 6);
            Assert.Equal(1100, Clip.Area(DomainBuilder.Build(outline, holes, Flat, Tilted, false)), 6);
            Assert.Equal(800, Clip.Area(DomainBuilder.Build(null, null, Flat, Tilted, false)), 6);
        }

        [Theory]
        [InlineData(VolumeMethod.Squares, TransitionFormula.Triangles, 0, false)]
        [InlineData(VolumeMethod.Squares, TransitionFormula.Classic, 0, false)]
        [InlineData(VolumeMethod.Exact, TransitionFormula.Triangles, 0, false)]
        [InlineData(VolumeMethod.Squares, TransitionFormula.Triangles, -5, false)]
        [InlineData(VolumeMethod.Exact, TransitionFormula.Classic, -5, false)]
        [InlineData(VolumeMethod.Squares, TransitionFormula.Classic, 0, true)]
        [InlineData(VolumeMethod.Exact, TransitionFormula.Triangles, -5, true)]
        public void PlaneGivesExactVolumesAndZeroLine(VolumeMethod method, TransitionFormula transition, double baseX, bool hole)
        {
            // The hole [25,35]x[5,15] removes 100 m² of fill with mean work 2: fill 900 - 200.
            var domain = DomainBuilder.Build(new[] { Box(0, 0, 40, 20) }, hole ? new[] { Box(25, 5, 35, 15) } : null, Flat, Tilted);
            // With baseX -5 the columns [-5,15] and [35,55] hang over the domain edges and must be
            // clipped, yet the volumes stay those of baseX 0.
            var r = CartogramCalculator.Calculate(Input(domain, Flat, Tilted, baseX, 0, method, transition));

            Assert.Equal(hole ? 700 : 900, r.TotalFill, 6);
            Assert.Equal(100, r.TotalCut, 6);
            // The areas split at x = 10: cut 10 × 20 = 200, fill 30 × 20 = 600, and the hole takes
            // its 100 m² from the fill side.
            Assert.Equal(hole ? 700 : 800, r.TotalArea, 6);
            Assert.Equal(hole ? 500 : 600, r.FillArea, 6);
            Assert.Equal(200, r.CutArea, 6);
            Assert.Equal(r.TotalFill, r.ControlFill.Value, 6);
            Assert.Equal(0, r.FallbackCells);
            Assert.Equal(r.TotalFill, r.Columns.Sum(c => c.Fill), 6);
            var points = r.ZeroLines.SelectMany(l => l).ToList();
            Assert.All(points, p => Assert.Equal(10, p.X, 6));
            Assert.Equal(0, points.Min(p => p.Y), 6);
            Assert.Equal(20, points.Max(p => p.Y), 6);
            // The zero-line segments add up to 20, the domain's height, so the line is reported
            // once.
            Assert.Equal(20, r.ZeroLines.Sum(l => Enumerable.Range(1, l.Count - 1).Sum(i => Vec2.Distance(l[i - 1], l[i]))), 6);
        }

        [Theory]
        // One cell, corner work SW -1, SE/NE/NW +1; the proposed TIN's diagonal runs SE-NW.
        // Classic: A·9/16 = 225 and A/16 = 25. Triangles to the centre (mark 0.5): 222.22 and 22.22.
        // Exact (TIN): cut 50/3 in the triangle x + y < 10, fill 200 + 200/3 + 50/3.
        [InlineData(VolumeMethod.Squares, TransitionFormula.Classic, 225, 25)]
        [InlineData(VolumeMethod.Squares, TransitionFormula.Triangles, 2000.0 / 9, 200.0 / 9)]
        [InlineData(VolumeMethod.Exact, TransitionFormula.Classic, 850.0 / 3, 50.0 / 3)]
        public void TransitionFormulaAppliesToMixedFullCells(VolumeMethod method, TransitionFormula transition, double fill, double cut)
        {
            var flat = Rect(20, 20, (x, y) => 0);
            // x + y == 0 holds only at the origin, so SW gets -1 and the other three corners +1.
            var proposed = Rect(20, 20, (x, y) => x + y == 0 ? -1 : 1);
            var r = CartogramCalculator.Calculate(Input(DomainBuilder.Build(null, null, flat, proposed), flat, proposed, 0, 0, method, transition));
            Assert.Single(r.Cells);
            // In both Squares rows fill minus cut is 200, the area 400 times the mean corner work
            // 0.5. The formulas differ only in how that net splits. The Exact row, though given
            // Classic, expects the TIN volumes, net 800/3.
            Assert.Equal(fill, r.TotalFill, 6);
            Assert.Equal(cut, r.TotalCut, 6);
        }

        [Fact]
        public void SurfacesThatDoNotOverlapGiveAWarningAndNoCells()
        {
            // far spans [100,140]x[0,20], 60 m right of Flat, so the two surfaces share no area.
            var far = Rect(140, 20, (x, y) => 1, 100);
            var domain = DomainBuilder.Build(null, null, Flat, far);
            // The grid is built from the box so it has nodes. The non-overlapping domain then
            // replaces the box, so no cell is made, but a node is still returned for each grid
            // node.
            var input = Input(new PathsD { Clip.ToPath(Box(0, 0, 40, 20)) }, Flat, far, 0, 0, VolumeMethod.Squares, TransitionFormula.Classic);
            input.Domain = domain;
            var r = CartogramCalculator.Calculate(input);
            Assert.Empty(r.Cells);
            Assert.Single(r.Warnings);
            Assert.Equal(input.Grid.Nodes.Count, r.Nodes.Length);
        }

        [Fact]
        public void BoundaryLabelsSitAtGridLineEndsAndContourCorners()
        {
            // Grid lines x = 15, 35 and y = 15 cross the domain [0,40]x[0,20]; nodes (15,15) and (35,15) are inside.
            var domain = DomainBuilder.Build(new[] { Box(0, 0, 40, 20) }, null, Flat, Tilted);
            var r = CartogramCalculator.Calculate(Input(domain, Flat, Tilted, -5, -5, VolumeMethod.Squares, TransitionFormula.Triangles));

            Assert.Equal(2, r.Nodes.Count(n => n.InDomain));
            // Each label holds the point, the column, v for a contour vertex or g for a grid line
            // end, and the work 0.1x - 1. Ordinal sorting fixes the order.
            var labels = r.BoundaryPoints
                .Select(b => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###} c{2} {3} {4:0.###}", b.Point.X, b.Point.Y, b.Col, b.IsVertex ? "v" : "g", b.Work))
                .OrderBy(s => s, StringComparer.Ordinal).ToArray();
            // Ends on x = 15 and x = 35 go to the column on their right (c1, c2). The work follows
            // the plane: -1 at x = 0, 0.5 at 15, 2.5 at 35 and 3 at 40.
            Assert.Equal(new[]
            {
                "0,0 c0 v -1", "0,15 c0 g -1", "0,20 c0 v -1", "15,0 c1 g 0.5", "15,20 c1 g 0.5",
                "35,0 c2 g 2.5", "35,20 c2 g 2.5", "40,0 c2 v 3", "40,15 c2 g 3", "40,20 c2 v 3"
            }, labels);
            // Black is 0 at every point, matching the flat existing surface.
            Assert.All(r.BoundaryPoints, b => Assert.Equal(0, b.Black.Value, 9));
        }
    }
}
