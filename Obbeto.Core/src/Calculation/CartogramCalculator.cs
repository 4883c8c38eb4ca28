/*
 * Computes an earthwork cartogram, meaning fill and cut volumes, areas, regions and zero-work
 * lines, for a grid of quadrilateral cells laid over an existing and a proposed triangulated
 * surface and limited to a clipping domain. Calculate runs the whole pipeline: it computes node
 * work marks, optionally estimates missing ones, and then hands each cell to ComputeCell, possibly
 * in parallel, with each cell writing only its own slots. It then sums the cells in index order,
 * adds boundary labels and chains the per-cell zero segments into clipped polylines. ComputeCell
 * uses either a model integrated from corner or vertex marks or an exact intersection of both
 * surfaces' triangles. The other result can be kept as a control value. A work mark is proposed
 * minus existing plus an optional topsoil shift, and positive means fill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clipper2Lib;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;
using Obbeto.Core.Surfaces;

namespace Obbeto.Core.Calculation
{
    /// <summary>
    /// Основной расчёт картограммы. Чистый алгоритм: ни окон, ни формул Excel.
    /// </summary>
    public static class CartogramCalculator
    {
        /// <summary>
        /// Рассчитывает картограмму. Порядок: рабочие отметки узлов -> объёмы ячеек ->
        /// суммы по столбцам -> линии нулевых работ (границы насыпи и выемки).
        /// </summary>
        public static CartogramResult Calculate(CalcInput input, IProgress<double> progress = null,
            CancellationToken cancellation = default)
        {
            // Both surfaces and the grid are checked before any work, so a missing one throws
            // ArgumentException instead of failing later inside the loops.
            if (input.Existing == null || input.Proposed == null)
                throw new ArgumentException("Не заданы поверхности.");
            if (input.Grid == null)
                throw new ArgumentException("Не задана сетка.");

            var sw = Stopwatch.StartNew();
            var grid = input.Grid;
            // A null Options falls back to defaults. A null Domain becomes an empty set, which
            // then takes the empty-domain branch below.
            var opt = input.Options ?? new CalcOptions();
            PathsD domain = input.Domain ?? new PathsD();
            // The shift is added to every work mark. For example, proposed minus existing of -0.1
            // with a topsoil thickness of 0.2 gives 0.1, which turns a cut point into fill.
            double shift = opt.ApplyTopsoilToPlanning ? opt.TopsoilThickness : 0.0;

            var result = new CartogramResult { Method = opt.Method };
            // A zero or negative domain area returns early with no cells and zero totals.
            if (Clip.Area(domain) <= 0)
            {
                result.Warnings.Add("Область расчёта пуста: поверхности не перекрываются или граница вне поверхностей.");
                // One blank NodeResult per grid node is still created, so callers that index Nodes
                // by grid node index never meet a null entry.
                result.Nodes = new NodeResult[grid.Nodes.Count];
                for (int i = 0; i < result.Nodes.Length; i++) result.Nodes[i] = new NodeResult();
                return result;
            }

            // 1. Рабочие отметки узлов: проектная минус существующая (плюс сдвиг).
            var nodes = new NodeResult[grid.Nodes.Count];
            // Each iteration writes only nodes[i], so iterations do not depend on one another.
            // Work stays null when either surface has no elevation at the node.
            For(opt.Parallel, nodes.Length, cancellation, i =>
            {
                var p = grid.Nodes[i].Point;
                var a = input.Existing.ElevationAt(p);
                var c = input.Proposed.ElevationAt(p);
                nodes[i] = new NodeResult
                {
                    Black = a,
                    Red = c,
                    Work = (a.HasValue && c.HasValue) ? (double?)(c.Value - a.Value + shift) : null
                };
            });
            result.Nodes = nodes;

            // Краевой случай: узлы ячеек, задевающих область, могут выпасть за поверхности.
            // Их отметку оцениваем по ближайшей точке границы области расчёта.
            double?[] estimated = (opt.Method == VolumeMethod.Squares || opt.ComputeControl)
                ? EstimateMissing(grid, nodes, domain, input, shift, opt.Parallel, cancellation)
                : null;

            // 2. Объёмы ячеек; параллельно -- независимы.
            int total = grid.Cells.Count;
            // The shared counters are changed only through Interlocked, because cell bodies may
            // run concurrently.
            int done = 0, fallback = 0, estimatedCells = 0;
            var cells = new CellResult[total];
            // Each cell gets its own segment list, so no list is shared between threads; the lists
            // are merged in index order in step 5.
            var zeroSegs = new List<(Vec2 A, Vec2 B)>[total]; // отрезки линии нулевых работ -- свои на ячейку
            For(opt.Parallel, total, cancellation, i =>
            {
                // ComputeCell returns null for a cell with no overlap with the domain, and its
                // zeroSegs slot then stays null.
                cells[i] = ComputeCell(grid.Cells[i], input, nodes, estimated, domain, opt, shift,
                    out zeroSegs[i], out bool fb, out bool eb);
                if (fb) Interlocked.Increment(ref fallback);
                if (eb) Interlocked.Increment(ref estimatedCells);
                int d = Interlocked.Increment(ref done);
                // Progress is reported every 64 finished cells and once at the end. For example,
                // with 200 cells it reports 0.32, 0.64, 0.96 and 1.0.
                if (progress != null && (d % 64 == 0 || d == total)) progress.Report(d / (double)total);
            });

            // 3. Детерминированная сборка по индексу ячейки; все накопления -- в одном цикле.
            bool control = opt.ComputeControl;
            double controlFill = 0, controlCut = 0;
            var colMap = new Dictionary<int, ColumnTotal>();
            // Summing sequentially in cell index order keeps the floating-point totals the same
            // whether the cells were computed in parallel or not.
            for (int i = 0; i < total; i++)
            {
                var cr = cells[i];
                if (cr == null) continue;
                result.Cells.Add(cr);
                result.TotalFill += cr.Fill;
                result.TotalCut += cr.Cut;
                result.TotalArea += cr.Area;
                result.FillArea += cr.FillArea;
                result.CutArea += cr.CutArea;
                if (control)
                {
                    // A cell without its own control value contributes its main value to the
                    // control totals.
                    controlFill += cr.ControlFill ?? cr.Fill;
                    controlCut += cr.ControlCut ?? cr.Cut;
                }
                // Column totals are created lazily the first time a column index appears.
                if (!colMap.TryGetValue(cr.Col, out var ct))
                    colMap[cr.Col] = ct = new ColumnTotal { Col = cr.Col };
                ct.Fill += cr.Fill;
                ct.Cut += cr.Cut;
                // Only nodes of cells that contributed a result are flagged as Used.
                foreach (int n in grid.Cells[cr.CellIndex].Nodes) nodes[n].Used = true;
            }
            if (control)
            {
                result.ControlFill = controlFill;
                result.ControlCut = controlCut;
            }
            // Columns are emitted in ascending column order, not in dictionary order.
            result.Columns.AddRange(colMap.Values.OrderBy(c => c.Col));

            result.FallbackCells = fallback;
            // Both warnings apply only to the Squares method. Under Exact, missing corner marks do
            // not affect the main result.
            if (fallback > 0 && opt.Method == VolumeMethod.Squares)
                result.Warnings.Add($"Ячеек, для которых не удалось оценить отметки в углах: {fallback}. Для них объём посчитан точным методом.");
            if (estimatedCells > 0 && opt.Method == VolumeMethod.Squares)
                result.Warnings.Add($"Краевых ячеек с углами вне поверхностей: {estimatedCells}. Рабочие отметки в этих углах " +
                                    "приняты по ближайшей точке границы картограммы.");

            // 4. Подписи на границах (после всех расчётов: нужен итоговый FillRegion).
            BoundaryLabeler.Compute(result, input, shift);

            // 5. Линии нуля: сцепленные отрезки, обрезанные по области.
            var segs = new List<(Vec2 A, Vec2 B)>();
            // Null entries belong to cells outside the domain and are skipped.
            foreach (var l in zeroSegs)
                if (l != null) segs.AddRange(l);
            if (segs.Count > 0)
            {
                // Segments from neighbouring cells share endpoints, so chaining joins them into
                // continuous polylines before clipping.
                var lines = ChainSegments(segs);
                var open = new PathsD(lines.Count);
                foreach (var l in lines) open.Add(Clip.ToPath(l));
                // The lines are clipped as open paths to the domain, and pieces with fewer than
                // two points are dropped.
                foreach (var p in Clip.ClipOpen(open, domain))
                    if (p.Count >= 2) result.ZeroLines.Add(Clip.ToList(p));
            }

            result.Elapsed = sw.Elapsed;
            return result;
        }

        /// <summary>Объём одной ячейки. Null -- у ячейки нет пересечения с областью расчёта.</summary>
        private static CellResult ComputeCell(GridCell cell, CalcInput input, NodeResult[] nodes,
            double?[] estimated, PathsD domain, CalcOptions opt, double shift,
            out List<(Vec2 A, Vec2 B)> zeroSegs, out bool fallback, out bool estimatedCorners)
        {
            // The out values are set first, so the early null returns leave them defined.
            zeroSegs = null;
            fallback = false;
            estimatedCorners = false;
            Vec2[] q = cell.Corners;

            // Быстрый отсев ячеек вне области по габариту.
            PathsD localDomain = Clip.RectClip(PolygonOps.Bounds(q), domain);
            // The bounding-box clip is a cheap reject. An empty result means the cell box misses
            // the domain entirely.
            if (localDomain.Count == 0) return null;

            // Фактическая часть ячейки внутри области расчёта.
            var quad = new PathsD { Clip.ToPath(q) };
            // Inside is the cell intersected with the domain. Slivers with an area up to 1e-8 are
            // treated as no overlap.
            PathsD inside = Clip.Intersect(quad, localDomain);
            double area = Clip.Area(inside);
            if (area <= 1e-8) return null;
            double cellArea = PolygonOps.SignedArea(q);
            // The tolerance is relative for large cells and absolute below an area of 1. For
            // example, a cell of area 400 is full if the clipped area is within 4e-5 of it.
            bool full = Math.Abs(area - cellArea) <= 1e-7 * Math.Max(1.0, cellArea);
            var pieces = Clip.ToLists(inside);

            var cornerWork = new[] { 0.0, 0.0, 0.0, 0.0 };
            bool hasTopo = true, hasMarks = true;
            for (int i = 0; i < 4; i++)
            {
                int n = cell.Nodes[i];
                double? w = nodes[n].Work;
                // When a corner lacks real surface data, hasTopo is cleared and the estimate is
                // used instead. Estimated may be a null array when estimation was not run or found
                // nothing to estimate.
                if (!w.HasValue) { hasTopo = false; w = estimated?[n]; }
                // This break can leave cornerWork partly filled. It is read only when hasMarks is true.
                if (!w.HasValue) { hasMarks = false; break; }
                cornerWork[i] = w.Value;
            }

            var cr = new CellResult { CellIndex = cell.Index, Col = cell.Col, Row = cell.Row,
                Area = area, IsFull = full, Domain = inside };

            // Полигональная модель для обрезанных ячеек: триангуляция контура ячейки
            // с отметками в его вершинах. Если построить не удалось -- модель по четырём углам.
            ModelTri[] model = null;
            // Marks starts as the corner marks. It is later used for the all-positive or
            // all-negative region test.
            var marks = cornerWork;
            bool polyModel = false;
            // The polygon model is tried only for partial cells, only when enabled, and only when
            // a model-based figure, either the main result or the control, is needed.
            if (!full && opt.PolygonEdgeModel && (opt.Method == VolumeMethod.Squares || opt.ComputeControl))
            {
                model = PolygonModel(pieces, cell, nodes, input, shift, out marks);
                polyModel = model != null;
                // A successful polygon model restores hasMarks even if corners were missing,
                // because its vertex marks come from the surfaces. On failure, marks reverts to
                // the corner marks.
                if (polyModel) hasMarks = true; else marks = cornerWork;
            }
            if (model == null && hasMarks)
                model = BuildModel(q, cornerWork);

            // This flags Squares cells whose result rests on estimated corner marks. These cells
            // are counted for the warning in Calculate.
            if (opt.Method == VolumeMethod.Squares && hasMarks && !hasTopo && !polyModel)
                estimatedCorners = true;

            // The exact method runs when it is the main method, when a control value is wanted, or
            // as the fallback when no marks exist.
            bool needExact = opt.Method == VolumeMethod.Exact || opt.ComputeControl || !hasMarks;
            bool needIntegral = hasMarks && (opt.Method == VolumeMethod.Squares || opt.ComputeControl);

            // Интегрированные величины по модели. F > 0 -- насыпь.
            double sFill = 0, sCut = 0, aFill = 0, aCut = 0;
            if (hasMarks)
            {
                // The polygon-model triangles are built from the clipped contour, so they already
                // lie inside the domain and need no further clipping.
                if (needIntegral && polyModel)
                {
                    // Треугольники полигональной модели лежат внутри ячейки -- берутся напрямую.
                    foreach (var mt in model)
                        Accumulate(new List<Vec2> { mt.A, mt.B, mt.C }, mt.F, ref sFill, ref sCut, ref aFill, ref aCut);
                }
                else if (needIntegral)
                {
                    // The four-corner model covers the whole cell, so each clipped piece is cut by
                    // each model triangle to integrate only the part inside. For a full cell with
                    // real corner marks, the classic formula below then overwrites sFill and sCut,
                    // while aFill and aCut keep the model areas.
                    foreach (var piece in pieces)
                        foreach (var mt in model)
                            Accumulate(PolygonOps.ClipByTriangle(piece, mt.A, mt.B, mt.C), mt.F,
                                ref sFill, ref sCut, ref aFill, ref aCut);
                    // Классическая формула -- только для полной ячейки с подлинными отметками углов.
                    if (full && hasTopo && opt.Transition == TransitionFormula.Classic)
                        ClassicFormula(cellArea, cornerWork, out sFill, out sCut);
                }
            }

            // The exact method builds fill and cut polygons and zero segments only when it
            // supplies the main result, either as Exact or as the fallback.
            bool needGeometry = opt.Method == VolumeMethod.Exact || !hasMarks;

            // Отрезки линии нуля по модели -- когда геометрия точного метода не строится.
            if (!needGeometry)
            {
                zeroSegs = new List<(Vec2, Vec2)>();
                // Here needGeometry is false, which implies hasMarks, so model is never null
                // in this loop.
                foreach (var mt in model)
                {
                    // ZeroSegment yields the segment where the triangle's linear work function is
                    // zero, if that line crosses the triangle.
                    if (PolygonOps.ZeroSegment(new[] { mt.A, mt.B, mt.C }, mt.F, out var p, out var r))
                        zeroSegs.Add((p, r));
                }
            }

            // Точный расчёт по пересечению треугольников поверхностей.
            double exactFill = 0, exactCut = 0, exactFillArea = 0, exactCutArea = 0;
            PathsD fillPart = null, cutPart = null;
            // These collectors exist only when the exact geometry is needed. Otherwise they stay
            // null, and Exact skips adding polygons.
            if (needGeometry)
            {
                fillPart = new PathsD();
                cutPart = new PathsD();
                zeroSegs = new List<(Vec2, Vec2)>();
            }
            // The model-based zero segments are kept when geometry is not needed, because null is
            // passed for zeroSegs in that case.
            if (needExact)
                Exact(pieces, input.Existing, input.Proposed, shift,
                    out exactFill, out exactCut, out exactFillArea, out exactCutArea, fillPart, cutPart, needGeometry ? zeroSegs : null);

            // For Squares with marks, the model gives the main result and the exact method gives
            // the control value.
            if (opt.Method == VolumeMethod.Squares && hasMarks)
            {
                Set(cr, sFill, sCut, aFill, aCut, VolumeMethod.Squares);
                if (opt.ComputeControl) { cr.ControlFill = exactFill; cr.ControlCut = exactCut; }
            }
            else if (opt.Method == VolumeMethod.Squares)
            {
                // For Squares without marks, the exact result is used and MethodUsed records Exact
                // for this cell.
                fallback = true;
                Set(cr, exactFill, exactCut, exactFillArea, exactCutArea, VolumeMethod.Exact);
                if (opt.ComputeControl) { cr.ControlFill = exactFill; cr.ControlCut = exactCut; }
            }
            else
            {
                Set(cr, exactFill, exactCut, exactFillArea, exactCutArea, VolumeMethod.Exact);
                // Under Exact, the control value comes from the model when marks exist and
                // otherwise repeats the exact value.
                if (opt.ComputeControl) { cr.ControlFill = hasMarks ? sFill : exactFill; cr.ControlCut = hasMarks ? sCut : exactCut; }
            }

            // Области насыпи и выемки: по знаку модели либо по геометрии точного метода.
            if (!needGeometry)
            {
                // When all marks are zero, both tests are true and neither region is set. For
                // example, marks {0.2, 0.1, 0, 0.3} make the whole inside area fill.
                bool allPos = marks.All(v => v >= 0);
                bool allNeg = marks.All(v => v <= 0);
                if (allPos && allNeg) { cr.FillRegion = new PathsD(); cr.CutRegion = new PathsD(); }
                else if (allPos) { cr.FillRegion = inside; cr.CutRegion = new PathsD(); }
                else if (allNeg) { cr.FillRegion = new PathsD(); cr.CutRegion = inside; }
                else
                {
                    // For mixed signs, the regions are the model's positive and negative halves,
                    // clipped to the inside area.
                    cr.FillRegion = Clip.Intersect(RegionFromModel(model, true), inside);
                    cr.CutRegion = Clip.Intersect(RegionFromModel(model, false), inside);
                }
            }
            else
            {
                // Exact pieces are unioned with NonZero to merge touching triangle fragments, then
                // clipped to the inside area.
                cr.FillRegion = fillPart.Count > 0 ? Clip.Intersect(Clip.Union(fillPart, FillRule.NonZero), inside) : new PathsD();
                cr.CutRegion = cutPart.Count > 0 ? Clip.Intersect(Clip.Union(cutPart, FillRule.NonZero), inside) : new PathsD();
            }

            return cr;
        }

        /// <summary>
        /// Отметки узлов, оставшихся без данных: по ближайшей точке границы области расчёта
        /// (с малыми сдвигами по нормали). Null -- оценивать нечего.
        /// </summary>
        private static double?[] EstimateMissing(CartogramGrid grid, NodeResult[] nodes, PathsD domain,
            CalcInput input, double shift, bool parallel, CancellationToken ct)
        {
            // This is a coarse test by bounding boxes, so nodes of cells near but outside the
            // domain may also be estimated.
            var domBb = Clip.Bounds(domain);
            var need = new bool[nodes.Length];
            bool any = false;
            foreach (var c in grid.Cells)
            {
                if (!PolygonOps.Bounds(c.Corners).Intersects(domBb)) continue;
                foreach (int n in c.Nodes)
                {
                    if (!nodes[n].Work.HasValue) { need[n] = true; any = true; }
                }
            }
            // Null tells ComputeCell that no estimates exist, because it reads estimated?[n].
            if (!any) return null;

            var domainRings = Clip.ToLists(domain);
            var est = new double?[nodes.Length];
            // Each parallel iteration writes only est[n] for its own distinct n.
            var idx = Enumerable.Range(0, nodes.Length).Where(i => need[i]).ToArray();
            For(parallel, idx.Length, ct, k =>
            {
                int n = idx[k];
                Vec2 p = grid.Nodes[n].Point;
                double best = double.MaxValue;
                Vec2 closest = default, nrm = default;
                foreach (var ring in domainRings)
                    for (int i = 0; i < ring.Count; i++)
                    {
                        // The edge runs from vertex i to the next one, and the modulo closes the
                        // ring back to vertex 0.
                        Vec2 a = ring[i], d = ring[(i + 1) % ring.Count] - a;
                        double len2 = Vec2.Dot(d, d);
                        if (len2 <= 0) continue;
                        // Clamping u to [0, 1] projects onto the segment rather than the infinite
                        // line. For example, with a=(0,0), d=(10,0) and p=(12,3), u is clamped to
                        // 1, giving cp=(10,0) at distance about 3.61.
                        double u = Math.Max(0, Math.Min(1, Vec2.Dot(p - a, d) / len2));
                        var cp = a + d * u;
                        double dd = Vec2.Distance(p, cp);
                        // Nrm is the unit left normal of the nearest edge. Whether it points into
                        // the domain depends on ring orientation, so both signs are probed below.
                        if (dd < best) { best = dd; closest = cp; nrm = new Vec2(-d.Y, d.X) / Math.Sqrt(len2); }
                    }
                // A domain with only zero-length edges finds no point, and the node stays
                // unestimated.
                if (best == double.MaxValue) return;
                // The probes run from the boundary point itself outward in both directions. The
                // first probe where both surfaces have an elevation wins, and if none has one, the
                // estimate stays null.
                double[] offsets = { 0.0, 0.0001, -0.0001, 0.01, -0.01 };
                foreach (double s in offsets)
                {
                    Vec2 q = closest + nrm * s;
                    var a = input.Existing.ElevationAt(q);
                    var c = input.Proposed.ElevationAt(q);
                    if (a.HasValue && c.HasValue) { est[n] = c.Value - a.Value + shift; return; }
                }
            });
            return est;
        }

        /// <summary>
        /// Точный объём: область режется треугольниками существующей и проектной поверхностей,
        /// на каждом куске разность поверхностей линейна и интегрируется точно.
        /// </summary>
        private static void Exact(List<List<Vec2>> domain, Tin existing, Tin proposed, double shift,
                                  out double fill, out double cut, out double fillArea, out double cutArea,
                                  PathsD posParts = null, PathsD negParts = null,
                                  List<(Vec2 A, Vec2 B)> zeroSegs = null)
        {
            // The candidate lists are reused buffers for triangle indices returned by Query.
            fill = cut = fillArea = cutArea = 0;
            var cand = new List<int>(64);
            var candB = new List<int>(16);
            foreach (var region in domain)
            {
            // Candidates are chosen by bounding box only, so each one is then clipped exactly
            // against the region.
            existing.Query(PolygonOps.Bounds(region), cand);
            foreach (int e in cand)
            {
                existing.GetTriangle(e, out var a0, out var a1, out var a2);
                var clipA = PolygonOps.ClipByTriangle(region, a0, a1, a2);
                // Empty or near-zero-area overlaps with the existing triangle are skipped before
                // the proposed surface is queried.
                if (clipA.Count < 3 || Math.Abs(PolygonOps.SignedArea(clipA)) < 1e-12) continue;
                var fa = existing.Plane(e);
                {
                    proposed.Query(PolygonOps.Bounds(clipA), candB);
                    foreach (int p in candB)
                    {
                        proposed.GetTriangle(p, out var b0, out var b1, out var b2);
                        var clip = PolygonOps.ClipByTriangle(clipA, b0, b1, b2);
                        if (clip.Count < 3) continue;
                        // Both planes are linear on the clipped piece, so their difference plus
                        // the shift is a single linear work function there. This lets Accumulate
                        // integrate the piece exactly.
                        var workFunc = (proposed.Plane(p) - fa).AddConstant(shift);
                        Accumulate(clip, workFunc, ref fill, ref cut, ref fillArea, ref cutArea, posParts, negParts);
                        if (zeroSegs != null && PolygonOps.ZeroSegment(clip, workFunc, out Vec2 zp, out Vec2 zq))
                            zeroSegs.Add((zp, zq));
                    }
                }
            }
            } // foreach region
        }

        /// <summary>Накопление величин одного куска: отдельно насыпь (положительная часть)
        /// и выемка (отрицательная), с площадями частей; при необходимости части
        /// складываются в полигоны областей.</summary>
        private static void Accumulate(List<Vec2> piece, LinearFunc f,
            ref double fill, ref double cut, ref double fillArea, ref double cutArea,
            PathsD posParts = null, PathsD negParts = null)
        {
            // A piece with fewer than three vertices has no area and contributes nothing.
            if (piece.Count < 3) return;
            var pos = PolygonOps.ClipHalfPlane(piece, f, true);
            if (pos.Count >= 3)
            {
                // Fill is the integral of f over the part of the piece where f is positive.
                fill += PolygonOps.Integrate(pos, f);
                double ar = PolygonOps.SignedArea(pos);
                fillArea += ar;
                AddPart(posParts, pos, ar);
            }
            var neg = PolygonOps.ClipHalfPlane(piece, f, false);
            if (neg.Count >= 3)
            {
                // The integral over the negative part is negative, so subtracting it makes cut a
                // positive amount.
                cut -= PolygonOps.Integrate(neg, f);
                double ar = PolygonOps.SignedArea(neg);
                cutArea += ar;
                AddPart(negParts, neg, ar);
            }
        }

        private static void AddPart(PathsD parts, List<Vec2> poly, double signedArea)
        {
            // Nothing is added when no collector was passed or the part is negligible.
            if (parts == null || Math.Abs(signedArea) < 1e-10) return;
            var path = Clip.ToPath(poly);
            // Clockwise parts are reversed so all parts are counter-clockwise, which keeps them
            // additive under the NonZero union.
            if (signedArea < 0) path.Reverse(); // приводим обход к положительному
            parts.Add(path);
        }

        /// <summary>Область положительной (или отрицательной) части модели -- объединение
        /// соответствующих частей её треугольников.</summary>
        private static PathsD RegionFromModel(ModelTri[] model, bool positive)
        {
            var parts = new PathsD();
            foreach (var mt in model)
            {
                // Each model triangle is split by the sign of its own linear function, and
                // near-degenerate halves are dropped.
                var piece = PolygonOps.ClipHalfPlane(new[] { mt.A, mt.B, mt.C }, mt.F, positive);
                if (piece.Count >= 3 && Math.Abs(PolygonOps.SignedArea(piece)) > 1e-10)
                    parts.Add(Clip.ToPath(piece));
            }
            // The NonZero union merges halves that meet along shared triangle edges into one
            // region.
            return Clip.Union(parts, FillRule.NonZero);
        }

        /// <summary>
        /// Полигональная модель обрезанной ячейки: каждый контур триангулируется отсечением
        /// ушей, отметки в вершинах -- отметки узлов в углах ячейки либо отметки поверхностей.
        /// Null -- контуры разной ориентации или отметку какой-либо вершины получить не удалось.
        /// </summary>
        private static ModelTri[] PolygonModel(List<List<Vec2>> paths, GridCell cell, NodeResult[] nodes,
                                               CalcInput input, double shift, out double[] marks)
        {
            marks = null;
            if (paths.Count == 0) return null;
            double sign = Math.Sign(PolygonOps.SignedArea(paths[0]));
            // If any path's orientation differs from the first, or the first is degenerate, null
            // is returned. The caller then falls back to the four-corner model.
            if (sign == 0 || paths.Any(p => Math.Sign(PolygonOps.SignedArea(p)) != sign)) return null;
            var model = new List<ModelTri>();
            var allMarks = new List<double>();
            foreach (var path in paths)
            {
                // Обход приводится к положительному; центр -- среднее вершин.
                var canon = sign > 0 ? path.ToList() : path.AsEnumerable().Reverse().ToList();
                // The vertex average serves only as the inner point toward which VertexWork nudges
                // its probes.
                var centroid = new Vec2(canon.Average(v => v.X), canon.Average(v => v.Y));
                var mark = new double[canon.Count];
                for (int i = 0; i < canon.Count; i++)
                {
                    double? w = VertexWork(canon[i], centroid, cell, nodes, input, shift);
                    // A single vertex without a mark rejects the whole model, so no partial model
                    // is ever returned.
                    if (w == null) return null;
                    mark[i] = w.Value;
                    allMarks.Add(w.Value);
                }
                foreach (var (a, b, c) in EarClip(canon))
                {
                    // Triangles where TryFromPoints fails are left out of the model.
                    if (LinearFunc.TryFromPoints(
                            new Vec3(canon[a].X, canon[a].Y, mark[a]),
                            new Vec3(canon[b].X, canon[b].Y, mark[b]),
                            new Vec3(canon[c].X, canon[c].Y, mark[c]), out var f))
                        model.Add(new ModelTri { A = canon[a], B = canon[b], C = canon[c], F = f });
                }
            }
            if (model.Count == 0) return null;
            // Marks collects every vertex mark from all paths, and the caller uses it for the sign
            // test on regions.
            marks = allMarks.ToArray();
            return model.ToArray();
        }

        /// <summary>Рабочая отметка вершины контура. В углу ячейки -- отметка узла, если она есть;
        /// иначе по поверхностям, с малыми сдвигами к внутренней точке.</summary>
        private static double? VertexWork(Vec2 v, Vec2 inner, GridCell cell, NodeResult[] nodes,
                                          CalcInput input, double shift)
        {
            // A vertex within 1e-6 of a cell corner reuses that node's work mark if it has one.
            // Otherwise it falls through to sampling the surfaces.
            for (int i = 0; i < 4; i++)
                if (Vec2.Distance(cell.Corners[i], v) < 1e-6)
                {
                    if (nodes[cell.Nodes[i]].Work.HasValue) return nodes[cell.Nodes[i]].Work;
                }
            var dir = inner - v;
            double len = dir.Length;
            // When the vertex coincides with the inner point, the direction is zero and every
            // probe lands on the vertex itself.
            dir = len > 0 ? dir / len : new Vec2();
            var offsets = new[] { 0.0, 1e-5, 1e-4, 1e-3, 1e-2 };
            foreach (double s in offsets)
            {
                // The step is capped at half the distance to the inner point. For example, with
                // len 0.004, the last offset of 0.01 becomes 0.002.
                var q = v + dir * Math.Min(s, len * 0.5);
                var a = input.Existing.ElevationAt(q);
                var c = input.Proposed.ElevationAt(q);
                if (a.HasValue && c.HasValue) return c.Value - a.Value + shift;
            }
            return null;
        }

        /// <summary>Триангуляция отсечением ушей (ear clipping). Ухо отсекается, если угол
        /// выпуклый и внутри треугольника нет других вершин; вырожденные вершины удаляются.</summary>
        private static List<(int A, int B, int C)> EarClip(List<Vec2> poly)
        {
            // Cross is positive when o, a, b turn counter-clockwise. The caller passes
            // counter-clockwise contours, so a positive value marks a convex corner.
            double Cross(Vec2 o, Vec2 a, Vec2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var res = new List<(int, int, int)>();
            var idx = Enumerable.Range(0, poly.Count).ToList();
            var bb = PolygonOps.Bounds(poly);
            double scale = Math.Max(bb.MaxX - bb.MinX, bb.MaxY - bb.MinY);
            // The tolerance scales with the square of the polygon size. For example, a contour 20
            // units across gives an eps of 4e-10.
            double eps = 1e-12 * scale * scale;
            // The guard bounds the loop on inputs where no ear can be found.
            int guard = poly.Count * poly.Count + 10;
            while (idx.Count > 3 && guard-- > 0)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    // The candidate ear is the previous, current and next vertex of the remaining
                    // ring.
                    int ia = idx[(k + idx.Count - 1) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
                    var a = poly[ia]; var b = poly[ib]; var c = poly[ic];
                    double z = Cross(a, b, c);
                    // A collinear or duplicate vertex is removed without emitting a triangle.
                    if (Math.Abs(z) <= eps) { idx.RemoveAt(k); cut = true; break; }
                    if (z < 0) continue; // вогнутый угол
                    bool empty = true;
                    foreach (int m in idx)
                    {
                        if (m == ia || m == ib || m == ic) continue;
                        var p = poly[m];
                        // A vertex inside or on the candidate triangle blocks the ear.
                        if (Cross(a, b, p) >= -eps && Cross(b, c, p) >= -eps && Cross(c, a, p) >= -eps) { empty = false; break; }
                    }
                    if (!empty) continue;
                    res.Add((ia, ib, ic)); idx.RemoveAt(k); cut = true; break;
                }
                // If no ear is found in a full pass, the loop stops and the triangles found so far
                // are returned.
                if (!cut) break;
            }
            // The last three vertices form the final triangle unless they are collinear.
            if (idx.Count == 3 && Math.Abs(Cross(poly[idx[0]], poly[idx[1]], poly[idx[2]])) > eps)
                res.Add((idx[0], idx[1], idx[2]));
            return res;
        }

        /// <summary>
        /// A model triangle with the linear work function F, which holds over its whole area.
        /// </summary>
        private struct ModelTri { public Vec2 A, B, C; public LinearFunc F; }

        /// <summary>
        /// Negative values are clamped to zero, and the method actually used for the cell is
        /// recorded.
        /// </summary>
        private static void Set(CellResult cr, double f, double c, double fa, double ca, VolumeMethod m)
        {
            cr.Fill = Math.Max(0, f);
            cr.Cut = Math.Max(0, c);
            cr.FillArea = Math.Max(0, fa);
            cr.CutArea = Math.Max(0, ca);
            cr.MethodUsed = m;
        }

        /// <summary>Модель по 4 углам: четыре треугольника от каждого ребра к центру ячейки,
        /// отметка центра -- среднее отметок углов.</summary>
        private static ModelTri[] BuildModel(Vec2[] q, double[] h)
        {
            // The centre is the average of the four corners, and every triangle shares it.
            var cc = new Vec2((q[0].X + q[1].X + q[2].X + q[3].X) / 4.0,
                              (q[0].Y + q[1].Y + q[2].Y + q[3].Y) / 4.0);
            // For example, corner marks {1, -1, 2, 0} give a centre mark of 0.5.
            double hc = (h[0] + h[1] + h[2] + h[3]) / 4.0;
            var t = new ModelTri[4];
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4; // ребро текущий->следующий
                // Each triangle is built from edge i to i+1, closing from 3 back to 0, plus the
                // centre, with F fitted through the three marks.
                LinearFunc.TryFromPoints(
                    new Vec3(q[i].X, q[i].Y, h[i]), new Vec3(q[j].X, q[j].Y, h[j]), new Vec3(cc.X, cc.Y, hc), out var f);
                t[i] = new ModelTri { A = q[i], B = q[j], C = cc, F = f };
            }
            return t;
        }

        /// <summary>
        /// Классическая формула для ячейки по отметкам углов: при одном знаке -- площадь на
        /// среднюю отметку; при смешанных знаках насыпь = A·Σh₊² / (4·(Σh₊ + Σ|h₋|)),
        /// выемка = A·Σ|h₋|² / (4·(Σh₊ + Σ|h₋|)).
        /// </summary>
        internal static void ClassicFormula(double area, double[] h, out double fill, out double cut)
        {
            double pos = 0, neg = 0;
            // Pos sums the positive marks and neg sums the magnitudes of the others; zero marks
            // add nothing to either.
            foreach (double v in h) { if (v > 0) pos += v; else neg -= v; }
            fill = cut = 0;
            // When all marks are zero, both volumes stay zero and the division below is avoided.
            if (pos + neg <= 0) return;
            // With a single sign, the volume is area times the mean mark, because pos / 4 is the
            // average over four corners.
            if (neg == 0) { fill = area * pos / 4.0; return; }
            if (pos == 0) { cut = area * neg / 4.0; return; }
            // For example, with area 400 and h = {0.5, -0.5, 1, 0}, pos is 1.5 and neg is 0.5, so
            // fill is 400·2.25/8 = 112.5 and cut is 400·0.25/8 = 12.5.
            fill = area * pos * pos / (4.0 * (pos + neg));
            cut = area * neg * neg / (4.0 * (pos + neg));
        }

        // ------------------------------------------------------------------
        // Линии нулевых работ: сцепка отрезков в полилинии
        // ------------------------------------------------------------------

        /// <summary>Сцепка отрезков в полилинии: концы, совпадающие с точностью tol, считаются
        /// одной точкой; цепочка наращивается в обе стороны, пока есть свободные отрезки.</summary>
        internal static List<List<Vec2>> ChainSegments(List<(Vec2 A, Vec2 B)> segs, double tol = 1e-5)
        {
            // Endpoints are quantized to a grid of step tol. Points that round to the same key are
            // treated as one.
            double inv = 1.0 / tol;
            var map = new Dictionary<(long, long), List<int>>();
            (long, long) K(Vec2 p) => ((long)Math.Round(p.X * inv), (long)Math.Round(p.Y * inv));
            for (int i = 0; i < segs.Count; i++)
            {
                // Each segment is registered under both of its endpoint keys.
                var k = K(segs[i].Item1); if (!map.TryGetValue(k, out var l)) map[k] = l = new List<int>(2); l.Add(i);
                k = K(segs[i].Item2); if (!map.TryGetValue(k, out l)) map[k] = l = new List<int>(2); l.Add(i);
            }
            var used = new bool[segs.Count];
            // Next takes the first unused segment touching the end point, marks it used and
            // returns its far endpoint. It returns null when none is left.
            Vec2? Next(Vec2 end)
            {
                if (!map.TryGetValue(K(end), out var l)) return null;
                foreach (int i in l)
                {
                    if (used[i]) continue;
                    used[i] = true;
                    var s = segs[i]; return K(s.Item1) == K(end) ? s.Item2 : s.Item1;
                }
                return null;
            }
            var res = new List<List<Vec2>>();
            // Each still-unused segment seeds a new chain. For example, seeds (0,0)-(1,0) with
            // (1,0)-(2,0) present yield the chain [(0,0), (1,0), (2,0)].
            for (int i = 0; i < segs.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var chain = new List<Vec2> { segs[i].Item1, segs[i].Item2 };
                Vec2? n = Next(chain[chain.Count - 1]);
                while (n != null) { chain.Add(n.Value); n = Next(chain[chain.Count - 1]); }
                var left = new List<Vec2>();
                // After the forward growth, the chain is grown backward from its start. The
                // collected points are reversed and placed in front.
                n = Next(chain[0]);
                while (n != null) { left.Add(n.Value); n = Next(left[left.Count - 1]); }
                left.Reverse();
                left.AddRange(chain);
                res.Add(left);
            }
            return res;
        }

        // ------------------------------------------------------------------

        private static void For(bool parallel, int count, CancellationToken ct, Action<int> body)
        {
            // Runs in parallel only when asked and for more than 32 items. The sequential path
            // checks cancellation before each item, and both paths throw
            // OperationCanceledException on cancellation.
            if (parallel && count > 32)
                Parallel.For(0, count, new ParallelOptions { CancellationToken = ct }, body);
            else
                for (int i = 0; i < count; i++) { ct.ThrowIfCancellationRequested(); body(i); }
        }
    }
}
