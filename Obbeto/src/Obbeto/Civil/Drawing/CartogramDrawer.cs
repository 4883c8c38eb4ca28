using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;
using Obbeto.Civil.Model;
using Obbeto.Civil.Storage;
using Obbeto.Core.Calculation;
using Obbeto.Core.Formatting;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;

namespace Obbeto.Civil.Drawing
{
    /// <summary>
    /// Draws a finished cartogram into model space.
    ///
    /// Labels and volumes are set <b>along the actual grid</b>: they are rotated with the local direction of the grid columns.
    /// Elevations are labelled <b>only inside the domain</b>; nodes outside it get no labels.
    /// </summary>
    internal sealed class CartogramDrawer
    {
        private readonly DrawContext _c;
        private readonly CartogramSettings _s;
        private readonly CartogramGrid _grid;
        private readonly CartogramResult _r;
        private readonly PathsD _domain;

        private readonly NumberFormat _elev;
        private readonly NumberFormat _vol;

        /// <summary>Volume text height in drawing units.</summary>
        private readonly double _hVol;

        /// <summary>Roles of the fill/cut volume texts and of the automatic and hand-added labels.</summary>
        public const string RoleFill = "vol_fill";
        public const string RoleCut  = "vol_cut";
        public const string RoleAuto = "label";
        public const string RoleUser = "label_user";

        /// <summary>Grid segments hidden inside merged pieces; boundary labels lying on them are skipped.</summary>
        private readonly List<(Vec2 A, Vec2 B)> _hidden = new List<(Vec2 A, Vec2 B)>();

        public CartogramDrawer(DrawContext ctx, CartogramGrid grid, CartogramResult result, PathsD domain)
        {
            _c = ctx;
            _s = ctx.S;
            _grid = grid;
            _r = result;
            _domain = domain;
            _elev = new NumberFormat { Decimals = _s.ElevationDecimals, DecimalSeparator = _s.DecimalSeparator };
            _vol = new NumberFormat { Decimals = _s.VolumeDecimals, DecimalSeparator = _s.DecimalSeparator };
            // Example: 2.5 mm at 0.5 drawing units per mm gives a volume text height of 1.25
            // units; the summary table is also sized from this value.
            _hVol = _s.VolumeHeightMm * _s.MmToUnits;
        }

        /// <summary>
        /// Merged cell groups. If set, the grid lines are built from the merged pieces and volumes are summed per group.
        /// </summary>
        public CellGroups Groups { get; set; }

        /// <summary>Grid pieces by cell index.</summary>
        public IReadOnlyDictionary<int, GridPiece> Pieces { get; set; }

        /// <summary>Unmerged pieces smaller than this are outlined with a polyline.</summary>
        public double HighlightMinSide { get; set; }

        /// <summary>
        /// Grid, small squares and contour — without hatch, labels and volume values.
        /// </summary>
        public void DrawGridOnly()
        {
            DrawGridLines();
            DrawBoundary();
            DrawSmallPieces();
        }

        public void Draw()
        {
            // Hatches are added first so that the grid, boundary and labels added after them are
            // not covered by the fill.
            if (_s.DrawHatch) DrawHatches();
            // DrawGridLines must run before DrawNodeLabels: it refills _hidden, which
            // DrawNodeLabels reads to skip boundary labels.
            DrawGridLines();
            DrawSmallPieces();
            DrawBoundary();
            if (_s.DrawZeroLine) DrawZeroLines();
            DrawNodeLabels();
            DrawVolumes();
            if (_s.DrawSummaryTable) DrawSummaryTable();
        }

        // --- grid ----------------------------------------------------------

        private void DrawGridLines()
        {
            // Without clipping to the boundary the lines are clipped to the union of the computed cells.
            PathsD domain = _domain;
            if (!_s.ClipGridToBoundary)
            {
                var cells = new PathsD();
                // With no result (grid-only drawing) the cells come from Pieces; if that is also
                // null the union is empty and no grid lines are drawn.
                IEnumerable<int> indices = _r == null
                    ? Pieces?.Keys ?? Enumerable.Empty<int>()
                    : _r.Cells.Select(c => c.CellIndex);
                foreach (int i in indices) cells.Add(Clip.ToPath(_grid.Cells[i].Corners));
                domain = Clip.Union(cells, FillRule.NonZero);
            }

            // With merged pieces the segments inside a merged square are skipped and remembered in _hidden.
            _hidden.Clear();
            // GridPieces.Lines fills _hidden as a side effect; the plain grid path leaves _hidden
            // empty.
            var lines = Groups != null && Groups.Count > 0
                ? GridPieces.Lines(_grid, Groups, _hidden)
                : BoundaryLabeler.GridLines(_grid);
            foreach (PathD p in Clip.ClipOpen(lines, domain))
            {
                // Clipping can leave single-point fragments, which are not valid polylines.
                if (p.Count < 2) continue;
                _c.Poly(Clip.ToList(p), false, Layers.Grid, "grid");
            }
        }

        /// <summary>
        /// Small unmerged pieces are drawn above the grid lines so that their outlines stay visible.
        /// </summary>
        private void DrawSmallPieces()
        {
            if (Pieces == null || HighlightMinSide <= 0) return;
            foreach (int key in GridPieces.UnmergedSmall(Pieces, Groups ?? new CellGroups(), HighlightMinSide))
                foreach (PathD region in Pieces[key].Region)
                {
                    if (region.Count < 3) continue;
                    _c.Poly(Clip.ToList(region), true, Layers.SmallPieces, "small");
                }
        }

        private void DrawBoundary()
        {
            foreach (PathD path in _domain)
            {
                Polyline pl = _c.Poly(Clip.ToList(path), true, Layers.Boundary, "boundary");
                pl.ConstantWidth = 0;
            }
        }

        // --- zero works line -----------------------------------------------

        /// <summary>Zero works line with its own linetype, colour and weight from the settings.</summary>
        private void DrawZeroLines()
        {
            // The linetype scale is chosen so that one pattern period has the set length in millimetres.
            double scale = _c.ZeroLinetypeId == _c.Db.ContinuousLinetype
                ? 1
                : _c.LinetypeScaleFor(_c.ZeroLinetypeId, _s.ZeroLinePeriodMm);
            Autodesk.AutoCAD.Colors.Color color = DrawContext.ToColor(_s.ZeroLineColor);
            LineWeight weight = DrawContext.ToLineWeight(_s.ZeroLineWeightMm);

            foreach (List<Vec2> line in _r.ZeroLines)
            {
                Polyline pl = _c.Poly(line, false, Layers.ZeroLine, "zero");
                // Linetype, colour and weight are set on the entity itself.
                pl.LinetypeId = _c.ZeroLinetypeId;
                pl.Color = color;
                pl.LineWeight = weight;
                pl.LinetypeScale = scale;
                // The linetype pattern runs continuously through the vertices.
                pl.Plinegen = true;
            }
        }

        // --- volume hatch -------------------------------------------------

        private void DrawHatches()
        {
            var fill = new PathsD();
            var cut = new PathsD();
            foreach (CellResult cr in _r.Cells)
            {
                if (cr.FillRegion != null) fill.AddRange(cr.FillRegion);
                if (cr.CutRegion != null) cut.AddRange(cr.CutRegion);
            }

            if (_s.DrawFillHatch) AddHatch(Clip.Union(fill, FillRule.NonZero), Layers.FillHatch, "hatch_fill", _s.FillHatch);
            if (_s.DrawCutHatch) AddHatch(Clip.Union(cut, FillRule.NonZero), Layers.CutHatch, "hatch_cut", _s.CutHatch);
        }

        // One hatch per region. <paramref name="scaleFactor"/> multiplies the pattern spacing
        // (the legend icon in the table uses 0.4).
        private void AddHatch(PathsD region, string layer, string role, HatchStyleSettings st, double scaleFactor = 1)
        {
            if (region.Count == 0 || st == null) return;

            var h = new Hatch();
            _c.Add(h, layer, role);
            h.Color = DrawContext.ToColor(st);

            // The pattern name comes from the settings. Unknown — fall back to ANSI31.
            string pattern = string.IsNullOrWhiteSpace(st.Pattern) ? "SOLID" : st.Pattern.Trim().ToUpperInvariant();
            // A blank pattern name gives SOLID; a name AutoCAD rejects falls back to ANSI31 with a
            // warning.
            try { h.SetHatchPattern(HatchPatternType.PreDefined, pattern); }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                _c.Warnings.Add($"Образец штриховки «{pattern}» не найден — использован ANSI31.");
                pattern = "ANSI31";
                h.SetHatchPattern(HatchPatternType.PreDefined, pattern);
            }

            // SOLID has no pattern spacing or angle to set.
            if (pattern != "SOLID")
            {
                // The pattern spacing is given in millimetres and translated into drawing units (MmToUnits).
                double patternUnitMm = _c.Db.Measurement == MeasurementValue.English ? 25.4 : 1; // imperial pattern — in inches
                // Example: Scale 2, legend factor 0.4 and MmToUnits 0.001 in a metric drawing give
                // 0.0008; an imperial drawing multiplies this by 25.4. The 1e-6 floor keeps a zero
                // or negative scale from reaching the hatch.
                h.PatternScale = Math.Max(1e-6, st.Scale) * scaleFactor * _s.MmToUnits * patternUnitMm;
                h.PatternAngle = st.Angle * Math.PI / 180;
                // Re-set the pattern so that it is regenerated with the current PatternScale and PatternAngle.
                h.SetHatchPattern(HatchPatternType.PreDefined, pattern);
            }

            h.Associative = false;
            h.HatchStyle = HatchStyle.Normal;

            // ONE hatch covers the whole region: counter-clockwise contours (positive area) are external loops,
            // clockwise ones are holes.
            foreach (PathD poly in region)
            {
                // Loops with fewer than three points or near-zero area are skipped because they
                // add nothing to the hatch.
                if (poly.Count < 3 || Math.Abs(Clipper.Area(poly)) < 1e-6) continue;
                var pts = new Point2dCollection();
                var bulges = new DoubleCollection();
                foreach (PointD p in poly) { pts.Add(_c.P2(new Vec2(p.x, p.y))); bulges.Add(0); }
                // The loop is closed by repeating the first point, so one bulge is added to keep
                // both collections the same length.
                pts.Add(pts[0]);
                bulges.Add(0);
                // The callers pass union results or a legend icon turned counter-clockwise, so the
                // sign of the area marks outer loops and holes.
                bool isOuter = Clipper.IsPositive(poly);
                h.AppendLoop(isOuter ? HatchLoopTypes.External : HatchLoopTypes.Default, pts, bulges);
            }

            h.EvaluateHatch(true);

            int t = Math.Max(0, Math.Min(90, st.Transparency));
            // Transparency is clamped to 0..90 % and turned into alpha. Example: 40 % gives
            // round(255 · 0.6) = 153. Zero leaves the hatch's default transparency untouched.
            if (t > 0) h.Transparency = new Autodesk.AutoCAD.Colors.Transparency((byte)Math.Round(255 * (100 - t) / 100.0));
        }

        // --- local strip direction ----------------------------------------

        /// <summary>
        /// u — along the grid column, v — across it, and the polar angle of u, for the specified grid column.
        /// </summary>
        private (Vec2 u, Vec2 v, double angle) Frame(int col)
        {
            // The column is clamped into 0..Cols−1, so a column outside the grid takes the nearest
            // edge direction.
            Vec2 u = _grid.ColumnDirections[Math.Max(0, Math.Min(_grid.Cols - 1, col))];
            double angle = Math.Atan2(u.Y, u.X);
            // The label must read left to right, never upside down.
            if (angle > Math.PI / 2 + 1e-9 || angle <= -Math.PI / 2 + 1e-9)
            {
                u = -u;
                angle = Math.Atan2(u.Y, u.X);
            }
            // v is taken from the flipped u, so "left" always means left of the reading direction.
            return (u, u.PerpLeft, angle);
        }

        // --- numbers ------------------------------------------------------

        /// <summary>Points of automatic labels hidden by the user. Empty/null — draw everything.</summary>
        public List<Point2d> HiddenLabels { get; set; }

        /// <summary>Labels added by hand; their column is taken from the nearest grid node (<see cref="NearestColumn"/>).</summary>
        public List<(Vec2 Point, double? Black, double? Red, double? Work)> ExtraLabels { get; set; }

        /// <summary>
        /// Labels: black and red elevations and the work mark — at the grid nodes inside the domain,
        /// at the boundary points and at the points added by hand.
        /// </summary>
        private void DrawNodeLabels()
        {
            for (int i = 0; i < _r.Nodes.Length; i++)
            {
                NodeResult n = _r.Nodes[i];
                // Nodes outside the domain get no labels.
                if (!n.InDomain) continue;
                GridNode g = _grid.Nodes[i];
                PointLabels(g.Point, g.Col, n.Black, n.Red, n.Work, RoleAuto);
            }

            // Boundary points lying on grid segments hidden inside merged pieces are skipped, vertices are kept.
            foreach (BoundaryPoint p in _r.BoundaryPoints)
            {
                // The 1e-4 tolerance decides whether a point counts as lying on a hidden segment.
                if (!p.IsVertex && _hidden.Count > 0 && GridPieces.OnHidden(_hidden, p.Point, 1e-4)) continue;
                PointLabels(p.Point, p.Col, p.Black, p.Red, p.Work, RoleAuto);
            }

            // Added by hand
            if (ExtraLabels != null)
                foreach ((Vec2 pt, double? black, double? red, double? work) in ExtraLabels)
                    PointLabels(pt, NearestColumn(pt), black, red, work, RoleUser);
        }

        /// <summary>Whether the role belongs to a volume text.</summary>
        public static bool IsVolumeRole(string role) => role == RoleFill || role == RoleCut;

        /// <summary>Grid column of the node nearest to the point.</summary>
        private int NearestColumn(Vec2 p)
        {
            int col = 0;
            double least = double.MaxValue;
            foreach (GridNode g in _grid.Nodes)
            {
                double d = Vec2.Distance(g.Point, p);
                // A strict comparison keeps the first of equally near nodes; with no nodes the
                // column stays 0.
                if (d < least) { least = d; col = g.Col; }
            }
            return col;
        }

        /// <summary>
        /// Labels of one point, rotated along its grid column. Automatic labels hidden by the user are skipped.
        /// </summary>
        private void PointLabels(Vec2 p, int col, double? black, double? red, double? work, string role)
        {
            if (role == RoleAuto && HiddenLabels != null && HiddenLabels.Count > 0)
            {
                Point3d at = _c.P(p);
                // Hidden labels are stored in drawing coordinates, so the point is converted with
                // _c.P before the lookup.
                if (LabelEdits.Contains(HiddenLabels, new Point2d(at.X, at.Y))) return;
            }
            Label(_c, p, Frame(col).angle, black, red, work, role);
        }

        /// <summary>
        /// Label of one point: work mark, red and black elevations. Without values — no leader is built.
        /// </summary>
        internal static MLeader Label(DrawContext c, Vec2 p, double rot,
            double? black, double? red, double? work, string role)
        {
            // Callers must accept null here: a point with no values gets no leader.
            if (black == null && red == null && work == null) return null;
            CartogramSettings s = c.S;
            NumberFormat fmt = new NumberFormat { Decimals = s.ElevationDecimals, DecimalSeparator = s.DecimalSeparator };
            return c.NodeLabel(p, work.HasValue ? fmt.Format(work.Value, true) : null,
                red.HasValue ? fmt.Format(red.Value, false) : null,
                black.HasValue ? fmt.Format(black.Value, false) : null,
                s.LabelHeightMm * s.MmToUnits, rot,
                s.WorkLabelColor, s.RedLabelColor, s.BlackLabelColor, Layers.Labels, role);
        }

        // --- volume values ------------------------------------------------

        /// <summary>
        /// Fill/cut volumes per square. The cells of one merged group are summed into a single record,
        /// set inside the union of their domains and rotated along the grid column.
        /// </summary>
        private void DrawVolumes()
        {
            // Volumes below the threshold (and zero volumes) are not labelled.
            double cutoff = Math.Max(0, _s.MinVolumeLabel);
            // ToDictionary throws if two results share a CellIndex.
            var byCell = _r.Cells.ToDictionary(c => c.CellIndex);
            var done = new HashSet<int>();
            foreach (CellResult cellResult in _r.Cells)
            {
                if (done.Contains(cellResult.CellIndex)) continue;

                // Group members without a result are dropped, and every member is marked done, so
                // a group is labelled only once.
                IReadOnlyCollection<int> cells = Groups == null ? new[] { cellResult.CellIndex } : Groups.Members(cellResult.CellIndex);
                var members = cells.Where(byCell.ContainsKey).Select(i => byCell[i]).ToList();
                foreach (CellResult m in members) done.Add(m.CellIndex);

                // The largest member gives the column that sets the rotation and the fallback
                // point.
                CellResult main = members.OrderByDescending(m => m.Area).First();
                GridCell cell = _grid.Cells[main.CellIndex];
                (_, Vec2 lateral, double rot) = Frame(cell.Col);

                double fill = members.Sum(m => m.Fill);
                double cut = members.Sum(m => m.Cut);

                PathsD joint(Func<CellResult, PathsD> pick)
                {
                    // A single cell returns its region as is, which may be null; InteriorPoint
                    // then returns its fallback.
                    if (members.Count == 1) return pick(main);
                    var all = new PathsD();
                    foreach (CellResult m in members)
                    {
                        PathsD r = pick(m);
                        if (r != null) all.AddRange(r);
                    }
                    return all.Count > 0 ? Clip.Union(all, FillRule.NonZero) : all;
                }

                // The "> 0" test keeps a zero volume unlabelled even when the threshold is 0.
                bool showFill = fill >= cutoff && fill > 0;
                bool showCut = cut >= cutoff && cut > 0;

                // The label point lies inside the joined domain of the square.
                Vec2 pt = InteriorPoint(joint(m => m.Domain), members.Count == 1 ? cell.Center : InteriorPoint(main.Domain, cell.Center));

                if (showFill && showCut)
                {
                    PathsD fr = joint(m => m.FillRegion), cr = joint(m => m.CutRegion);
                    // Fill and cut are shifted apart across the column, each inside its own region where there is one.
                    Vec2 a = fr != null && fr.Count > 0 ? InteriorPoint(fr, pt + lateral * _hVol * 0.8) : pt + lateral * _hVol * 0.8;
                    Vec2 b = cr != null && cr.Count > 0 ? InteriorPoint(cr, pt - lateral * _hVol * 0.8) : pt - lateral * _hVol * 0.8;
                    VolumeText(a, fill, true, rot);
                    VolumeText(b, cut, false, rot);
                }
                else if (showFill) VolumeText(pt, fill, true, rot);
                else if (showCut) VolumeText(pt, cut, false, rot);
            }
        }

        /// <summary>One volume value — drawn by <see cref="DrawContext.VolumeLabel"/>.</summary>
        private void VolumeText(Vec2 p, double value, bool fill, double rot)
        {
            // The value is formatted without its own sign; "+" or "-" is added from the fill flag.
            string t = (fill ? "+" : "-") + _vol.Format(value, false);
            _c.VolumeLabel(p, t, _hVol, rot, fill ? _s.FillHatch : _s.CutHatch,
                Layers.Volumes, fill ? RoleFill : RoleCut);
        }

        /// <summary>
        /// A point inside the region: the centroid of the largest contour, and if it is not inside the region
        /// (it falls into a hole) — the middle of the longest inner segment of the horizontal line through the centroid.
        /// <paramref name="fallback"/> is returned when no such point is found.
        /// </summary>
        internal static Vec2 InteriorPoint(PathsD region, Vec2 fallback)
        {
            if (region == null || region.Count == 0) return fallback;

            PathD outer = null;
            // Starting at 0 means only contours with positive area can become the outer contour;
            // if none has positive area the fallback is used.
            double max = 0;
            foreach (PathD path in region)
            {
                double a = Clipper.Area(path);
                if (a > max) { max = a; outer = path; }
            }
            if (outer == null) return fallback;

            double cx = 0, cy = 0, cs = 0;
            // Shoelace centroid: cs is twice the signed area, hence division by 3·cs. Example: the
            // unit square gives cs = 2 and cx = 3, so x = 0.5.
            for (int i = 0, j = outer.Count - 1; i < outer.Count; j = i++)
            {
                double w = outer[j].x * outer[i].y - outer[i].x * outer[j].y;
                cx += (outer[j].x + outer[i].x) * w;
                cy += (outer[j].y + outer[i].y) * w;
                cs += w;
            }
            // A contour with near-zero area has no usable centroid.
            if (Math.Abs(cs) < 1e-12) return fallback;

            Vec2 pt = new Vec2(cx / (3 * cs), cy / (3 * cs));
            if (Inside(region, pt)) return pt;

            // The centroid lies in a hole: move along the horizontal line through it to the middle of the longest inner segment.
            // The crossings are taken across <b>all</b> the contours of the region, including the holes.
            var xs = new List<double>();
            foreach (PathD path in region)
                for (int i = 0, j = path.Count - 1; i < path.Count; j = i++)
                {
                    double ay = path[j].y, by = path[i].y;
                    // The half-open test (one end above, the other not) counts a crossing through
                    // a vertex once, and it ensures ay ≠ by before the division.
                    if (ay > pt.Y != by > pt.Y) xs.Add(path[j].x + (pt.Y - ay) * (path[i].x - path[j].x) / (by - ay));
                }
            xs.Sort();
            double bestL = 0, bestX = pt.X;
            // Sorted crossings pair up as (in, out) under even-odd, so each pair is one inside
            // span of the line.
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                if (xs[i + 1] - xs[i] > bestL) { bestL = xs[i + 1] - xs[i]; bestX = (xs[i] + xs[i + 1]) / 2; }
            }
            // If there is no span of positive length, the line missed the region and the fallback
            // is used.
            return bestL > 0 ? new Vec2(bestX, pt.Y) : fallback;
        }

        /// <summary>Even-odd: the parity of contour crossings of a ray from the point.</summary>
        private static bool Inside(PathsD region, Vec2 pt)
        {
            bool inside = false;
            foreach (PathD path in region)
                for (int i = 0, j = path.Count - 1; i < path.Count; j = i++)
                {
                    // The same half-open rule as in InteriorPoint, so both methods agree on points
                    // at vertices.
                    if (path[i].y > pt.Y != path[j].y > pt.Y &&
                        pt.X < (path[j].x - path[i].x) * (pt.Y - path[i].y) / (path[j].y - path[i].y) + path[i].x)
                        inside = !inside;
                }
            return inside;
        }

        // --- summary table -------------------------------------------------

        /// <summary>
        /// Narrow cell margins; ignored where the table does not support them.
        /// </summary>
        private static void SetMargins(Table t, double m)
        {
            try { t.HorizontalCellMargin = m; t.VerticalCellMargin = m; }
            catch (System.Exception) { /* parameter is not available in this version */ }
        }

        /// <summary>
        /// Summary table under the cartogram: fill and cut per grid column (from <see cref="CartogramResult.Columns"/>),
        /// totals, an optional hatch legend and notes below the table.
        /// For a regular area grid the columns follow the grid's pitch and direction; otherwise the table is axis-aligned
        /// with a header row of column labels.
        /// </summary>
        private void DrawSummaryTable()
        {
            // An empty result draws no table at all.
            if (_r.Cells.Count == 0) return;

            double th = _hVol;
            double rowH = th * 2.2;

            // The hatch legend icon needs extra width in the row label column.
            bool legend = _s.DrawHatch && _s.HatchLegendInTable && (_s.DrawFillHatch || _s.DrawCutHatch);
            double wLabel = legend ? th * 12.5 : th * 11;

            List<ColumnTotal> sums = _r.Columns;
            Dictionary<int, ColumnTotal> byCol = sums.ToDictionary(c => c.Col);
            // The table covers every column from first to last; columns missing from the totals
            // get empty cells.
            int first = sums.Min(c => c.Col), last = sums.Max(c => c.Col);

            var cols = new List<(double From, double To, string Label, ColumnTotal Total)>();

            Vec2 origin, u, v;
            Table t = null;
            double top;
            if (_grid.Kind == GridKind.Area)
            {
                origin = _grid.Node(0, 0).Point;
                u = _grid.ColumnDirections[0];
                v = u.PerpLeft;

                // Column k spans k·pitch to (k+1)·pitch along u from node (0,0) and is labelled
                // k+1. Example: column 0 is labelled "1".
                double pitch = Vec2.Distance(_grid.Node(1, 0).Point, origin);
                for (int col = first; col <= last; col++)
                    cols.Add((col * pitch, (col + 1) * pitch, (col + 1).ToString(), byCol.TryGetValue(col, out ColumnTotal s) ? s : null));

                // Below the lowest point of the domain across the grid.
                double vMin = double.MaxValue;
                foreach (PathD path in _domain)
                    foreach (PointD p in path)
                        vMin = Math.Min(vMin, Vec2.Dot(new Vec2(p.x, p.y) - origin, v));
                // The table top sits three text heights below the lowest domain point, measured
                // across the grid.
                top = vMin - th * 3;
            }
            else
            {
                // Axis-aligned table below the domain's bounding box, one fixed-width column per grid column.
                BBox box = Clip.Bounds(_domain);
                origin = new Vec2(box.MinX, box.MinY);
                u = new Vec2(1, 0);
                v = new Vec2(0, 1);

                double pitch = th * 12;
                int i = 0;
                for (int col = first; col <= last; col++, i++)
                    cols.Add((i * pitch, (i + 1) * pitch, _grid.ColumnLabels[col], byCol.TryGetValue(col, out ColumnTotal s) ? s : null));
                // In the axis-aligned case the top is six text heights below the bottom of the
                // bounding box.
                top = -th * 6;
            }

            Vec2 at(double uu, double vv) => origin + u * uu + v * vv;

            // Uses t from the enclosing scope, so it may only be called after the table is
            // created.
            void cell(int r, int c, string text, CellAlignment align = CellAlignment.MiddleCenter, double height = 0, bool vertical = false)
            {
                Cell target = t.Cells[r, c];
                target.TextString = text ?? "";
                target.TextStyleId = _c.TextStyleId;
                target.TextHeight = height > 0 ? height : th * 0.9;
                target.Alignment = align;
                if (vertical) target.Contents[0].Rotation = Math.PI / 2;
            }

            // Zero is written as "0" without a sign.
            string volText(double value, bool fill)
            {
                // Example: −12.3 as cut is written "-12.3"; a value within 1e-9 of zero is written
                // plain "0".
                return Math.Abs(value) < 1e-9 ? _vol.Format(0, false) : (fill ? "+" : "-") + _vol.Format(Math.Abs(value), false);
            }

            // The totals column is at least nine text heights wide even when a grid column is
            // narrower.
            double wTotal = Math.Max(cols[0].To - cols[0].From, th * 9);
            double gap = th * 1.8;
            // Starting the table at this point places the first data column exactly at
            // cols[0].From, so the data columns line up with the grid columns.
            double left = cols[0].From - wLabel - gap;

            double rot = Math.Atan2(u.Y, u.X);

            bool header = _grid.Kind != GridKind.Area;
            int r0 = header ? 1 : 0;
            int rows = r0 + 2;
            int n = cols.Count;
            // Column layout: 0 is the gap that holds the vertical "Итого" caption, 1 the row
            // labels, 2..n+1 the grid columns, n+2 the gap that holds the vertical "Всего"
            // caption, n+3 the totals.
            int columns = n + 4;

            t = new Table();
            t.SetDatabaseDefaults(_c.Db);
            t.TableStyle = _c.Db.Tablestyle;
            t.SetSize(rows, columns);
            t.Position = _c.P(at(left, top));
            t.Direction = new Vector3d(u.X, u.Y, 0);
            // Every row uses the data style, so the table style adds no title or header
            // formatting.
            for (int r = 0; r < rows; r++) t.Rows[r].Style = "_DATA";

            t.Columns[0].Width = gap;
            t.Columns[1].Width = wLabel;
            for (int i = 0; i < n; i++) t.Columns[2 + i].Width = cols[i].To - cols[i].From;
            t.Columns[n + 2].Width = gap;
            t.Columns[n + 3].Width = wTotal;
            for (int r = 0; r < rows; r++) t.Rows[r].Height = rowH;

            if (header)
            {
                t.MergeCells(CellRange.Create(t, 0, 0, 0, 1));
                cell(0, 0, "Пикет", CellAlignment.MiddleLeft);
                for (int i = 0; i < n; i++) cell(0, 2 + i, cols[i].Label);
                t.MergeCells(CellRange.Create(t, 0, n + 2, 0, n + 3));
            }

            // The two volume rows share the vertical caption in column 0.
            t.MergeCells(CellRange.Create(t, r0, 0, r0 + 1, 0));
            cell(r0, 0, "Итого,м³", CellAlignment.MiddleCenter, th * 0.7, true);
            cell(r0, 1, "Насыпь (+)", CellAlignment.MiddleLeft);
            cell(r0 + 1, 1, "Выемка (-)", CellAlignment.MiddleLeft);
            for (int i = 0; i < n; i++)
            {
                ColumnTotal total = cols[i].Total;
                cell(r0, 2 + i, total != null ? volText(total.Fill, true) : "");
                cell(r0 + 1, 2 + i, total != null ? volText(total.Cut, false) : "");
            }

            t.MergeCells(CellRange.Create(t, r0, n + 2, r0 + 1, n + 2));
            cell(r0, n + 2, "Всего,м³", CellAlignment.MiddleCenter, th * 0.7, true);
            cell(r0, n + 3, volText(_r.TotalFill, true));
            cell(r0 + 1, n + 3, volText(_r.TotalCut, false));

            SetMargins(t, th * 0.12);
            _c.Add(t, Layers.Table, "table");
            // Layout is generated before t.Height is read for placing the notes.
            t.GenerateLayout();

            // The larger of the planned and the actual height is used, so text that grows a row
            // does not push the notes into the table.
            double bottom = top - Math.Max(rows * rowH, t.Height);

            // Hatch legend icons at the right side of the row label cells.
            if (legend)
            {
                for (int r = r0; r <= r0 + 1; r++)
                {
                    bool isFill = r == r0;
                    if (isFill ? !_s.DrawFillHatch : !_s.DrawCutHatch) continue;

                    // Centre of table row r, counting the header row when there is one.
                    double vc = top - (r + 0.5) * rowH;
                    // The icon is 3.6 × 1.4 text heights and ends half a text height before the
                    // first data column, inside the widened label cell.
                    double uRight = cols[0].From - th * 0.5;
                    double uLeft = uRight - th * 3.6;
                    var icon = new List<Vec2>
                    {
                        at(uLeft, vc - th * 0.7), at(uRight, vc - th * 0.7), at(uRight, vc + th * 0.7), at(uLeft, vc + th * 0.7),
                    };
                    // The icon is made counter-clockwise so that AddHatch takes it as an external
                    // loop rather than a hole.
                    if (PolygonOps.SignedArea(icon) < 0) icon.Reverse();

                    var region = new PathsD { Clip.ToPath(icon) };
                    AddHatch(region, isFill ? Layers.FillHatch : Layers.CutHatch, "legend", isFill ? _s.FillHatch : _s.CutHatch, 0.4);
                    _c.Poly(icon, true, Layers.Table, "legend");
                }
            }

            // Notes below the table.
            var whole = new NumberFormat { Decimals = 0, DecimalSeparator = _s.DecimalSeparator, GroupSeparator = " " };
            string method = _r.Method == VolumeMethod.Squares ? "методом квадратов" : "точным методом (TIN)";
            var notes = new List<string>
            {
                "Площадь картограммы " + whole.Format(_r.TotalArea, false) + " м². Баланс (насыпь − выемка): " + _vol.Format(_r.Balance, true) + " м³.",
                "Объёмы подсчитаны " + method + (_r.ControlDeviationPercent.HasValue
                    ? "; контроль вторым методом — расхождение " + new NumberFormat { Decimals = 1, DecimalSeparator = _s.DecimalSeparator }.Format(_r.ControlDeviationPercent.Value, false) + " %."
                    : "."),
            };
            if (_s.ApplyTopsoil && _s.TopsoilThickness > 0)
                notes.Add("Рабочие отметки — от поверхности после срезки плодородного слоя толщиной " + _elev.Format(_s.TopsoilThickness, false) + " м.");

            for (int i = 0; i < notes.Count; i++)
                _c.Text(at(left, bottom - th * (1.8 + i * 1.6)), notes[i], th * 0.85, rot, AttachmentPoint.MiddleLeft, Layers.Table, "note");
        }
    }
}
