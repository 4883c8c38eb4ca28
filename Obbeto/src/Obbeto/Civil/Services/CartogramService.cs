/*
 * Runs earthwork cartograms in an AutoCAD drawing. It reads two TIN surfaces and the boundary
 * contours, builds a square or along-axis grid clipped to their overlap, runs the volume
 * calculation, draws the result, and stores settings, entity handles and cell groupings in the
 * drawing. Each user action checks the license, locks the document and works inside one
 * transaction, committing only after drawing and storage succeed. Prepare produces a GridContext
 * that is cached per cartogram id and reused by Context while the drawing and the input key match;
 * Build always prepares afresh because it needs the surfaces themselves. Groupings are stored with
 * a grid signature, so a change of step, base point or direction discards them on load. The last
 * full calculation is kept in memory per id only to feed the detailed Excel export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Drawing;
using Obbeto.Civil.Export;
using Obbeto.Civil.Licensing;
using Obbeto.Civil.Model;
using Obbeto.Civil.Storage;
using Obbeto.Core.Calculation;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;
using Obbeto.Core.Statement;
using Obbeto.Core.Surfaces;
using Doc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Obbeto.Civil.Services
{
    /// <summary>
    /// Оркестратор: чтение поверхностей → построение → расчёт → отрисовка.
    /// Сообщения об ошибках — понятным языком для инженера.
    /// </summary>
    public static class CartogramService
    {
        /// <summary>Проверка лицензии перед любым действием пользователя.</summary>
        public static void EnsureLicense()
        {
            // Asks the license service for the current status and, when use is not allowed, throws
            // a UserException carrying the service's own explanation, so callers abort before
            // touching the drawing.
            var status = LicenseService.Check();
            if (!status.CanUse)
                throw new UserException(LicenseService.DenyReason(status));
        }

        /// <summary>
        /// Per cartogram id, the last full calculation together with the grid and local origin it
        /// used. Only Build fills it, after its commit; BuildGridOnly and Delete remove the entry.
        /// Being static and in memory, it is empty after a restart, and ExportExcel then writes no
        /// detail sheets.
        /// </summary>
        private static readonly Dictionary<string, (CartogramResult Result, CartogramGrid Grid, Vec2 Origin)> LastResults =
            new Dictionary<string, (CartogramResult Result, CartogramGrid Grid, Vec2 Origin)>();

        /// <summary>Кэш подготовленной сетки: используется повторно, пока не изменился
        /// ввод (поверхности, границы, параметры сетки) и чертёж.</summary>
        internal sealed class GridContext
        {
            /// <summary>
            /// The database the context was built for; Context compares it by reference, so
            /// switching to another open drawing forces a rebuild.
            /// </summary>
            public Database Db;
            /// <summary>
            /// The InputKey value at build time; Context reuses this context only while a freshly
            /// computed key is equal to it.
            /// </summary>
            public string Key;
            public CartogramGrid Grid;
            /// <summary>
            /// The cartogram area in local coordinates. In linear mode it is already narrowed to
            /// the strip of grid cells.
            /// </summary>
            public Clipper2Lib.PathsD Domain;
            /// <summary>
            /// A point taken from the existing surface; surfaces, contours and the grid are all
            /// shifted by it, and exports add it back to get drawing coordinates.
            /// </summary>
            public Vec2 Origin;
            /// <summary>
            /// The grid geometry string from BuildGrid, saved next to the groupings so LoadGroups
            /// can detect that the grid has moved.
            /// </summary>
            public string Signature;
            /// <summary>
            /// Grid pieces produced by GridPieces.Compute against the domain. Both the drawer and
            /// the grouping normalisation read them.
            /// </summary>
            public Dictionary<int, GridPiece> Pieces;
            public List<string> Warnings = new List<string>();

            /// <summary>
            /// Two pieces count as adjacent only if they are grid neighbours and share more than
            /// 1e-6 of boundary length within the domain. Neighbours that only touch at a corner,
            /// or that are separated by a cut-out in the domain, therefore cannot stay in one
            /// group.
            /// </summary>
            public bool Adjacent(int a, int b) =>
                GridPieces.Neighbors(Grid, a).Contains(b)
                && GridPieces.SharedLength(Grid, Domain, a, b) > 1e-6;
        }

        /// <summary>
        /// Cache of prepared grids keyed by cartogram id. Prepare overwrites an entry on every
        /// call, and only Delete with removeDefinition drops one.
        /// </summary>
        private static readonly Dictionary<string, GridContext> Contexts = new Dictionary<string, GridContext>();

        /// <summary>Объединения ячеек — в памяти (то, что видно на экране; восстанавливается
        /// из ExtDictionary через LoadGroups при следующей команде).</summary>
        private static readonly Dictionary<string, CellGroups> LastGroups = new Dictionary<string, CellGroups>();

        /// <summary>
        /// Formats with the round-trip format and the invariant culture, so signature strings keep
        /// the exact double and do not depend on the user's decimal separator. For example, 2.5
        /// always becomes "2.5", never "2,5".
        /// </summary>
        private static string F(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Объединения ячеек сохраняются в ExtDictionary (GridState) вместе с подписью
        /// сетки. Если подпись изменилась — объединения сбрасываются.
        /// </summary>
        internal static CellGroups LoadGroups(Database db, Transaction tr, CartogramSettings s, GridContext ctx, List<string> warnings)
        {
            // Three outcomes, in this order. Nothing saved gives empty groups. A signature that
            // differs from the current grid gives empty groups and a warning. Otherwise the stored
            // groups are parsed and normalised. An empty result is not written back here; the
            // reset only persists when the caller later calls SaveGroups.
            var saved = DrawingStore.LoadGridState(db, tr, s.Id);
            if (string.IsNullOrEmpty(saved.Groups))
                return new CellGroups();
            if (saved.Signature != ctx.Signature)
            {
                warnings?.Add("Шаг, базовая точка или направление сетки изменились — объединения квадратов сброшены.");
                return new CellGroups();
            }
            var groups = CellGroups.Parse(saved.Groups, ctx.Grid);
            // Normalize checks the groups against the current pieces and the adjacency rule and
            // returns how many groups it removed. A non-zero count means boundary edits broke
            // apart groups that were valid before.
            int dissolved = groups.Normalize(ctx.Pieces, ctx.Adjacent);
            if (dissolved > 0)
                warnings?.Add($"Объединений квадратов, которые после изменения границ распались, — {dissolved}: они сняты.");
            return groups;
        }

        private static void SaveGroups(Database db, Transaction tr, CartogramSettings s, GridContext ctx, CellGroups groups,
            bool gridBuilt = true)
        {
            // Overwrites the whole grid state for this id: flag, current signature and the
            // serialised groups. Every caller in this class passes gridBuilt true.
            DrawingStore.SaveGridState(db, tr, s.Id, new GridState
            {
                GridBuilt = gridBuilt,
                Signature = ctx.Signature,
                Groups = groups.Serialize(ctx.Grid),
            });
        }

        /// <summary>Была ли сетка показана для этой картограммы.</summary>
        public static bool IsGridBuilt(Database db, string id)
        {
            // Read-only lookup in a short open/close transaction. Nothing is committed, because
            // nothing is changed.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                return DrawingStore.LoadGridState(db, tr, id).GridBuilt;
        }

        /// <summary>
        /// Gives a grouping editor the cached or rebuilt grid, its stored groups and any load
        /// warnings. It commits and returns, so the caller holds no open transaction or document
        /// lock while the user edits.
        /// </summary>
        internal static (GridContext Ctx, CellGroups Groups, List<string> Warnings) Groups(Doc doc, CartogramSettings s)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ctx = Context(doc, tr, s);
                var warnings = new List<string>();
                var groups = LoadGroups(doc.Database, tr, s, ctx, warnings);
                tr.Commit();
                return (ctx, groups, warnings);
            }
        }

        /// <summary>
        /// Ключ ввода: всё, от чего зависит подготовленная сетка. Если меняются только
        /// объединения/показатели, кэш не трогается.
        /// </summary>
        private static string InputKey(Doc doc, CartogramSettings s)
        {
            // A missing reference contributes an empty string, so clearing a surface or axis still
            // changes the key.
            string H(EntityRef r) => r?.Handle ?? "";
            var ucs = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
            // Groupings, labels and display settings are deliberately absent, so editing them
            // reuses the cached grid. Disabled boundaries are filtered out, so toggling a boundary
            // changes the key just as adding or removing one does.
            return string.Join("|", s.Type, H(s.ExistingSurface), H(s.ProposedSurface), s.Boundary,
                string.Join(",", s.OuterBoundaries.Where(b => b.Enabled).Select(H)),
                string.Join(",", s.Holes.Where(b => b.Enabled).Select(H)),
                s.StepX, s.StepY, s.AutoBasePoint, s.BaseX, s.BaseY,
                s.Rotation, s.AngleDeg,
                // Поворот по УСК: при смене осей координат сетка меняется, хотя параметры
                // картограммы остались прежними.
                s.Rotation == RotationMode.Ucs ? ucs.Xaxis + ";" + ucs.Origin : "",
                H(s.Axis), s.StationStart, s.StationEnd, s.StationStep,
                s.WidthLeft, s.WidthRight, s.OffsetStep);
        }

        /// <summary>Подготовка сетки и контура.</summary>
        private static GridContext Prepare(Doc doc, Transaction tr, CartogramSettings s,
            out Tin black, out Tin red)
        {
            // Order matters here. Both surfaces must resolve and differ, the origin comes from the
            // existing surface, and both TINs are read relative to that origin. Boundaries, the
            // domain and the grid are then built in the same local frame.
            var db = doc.Database;
            var editor = doc.Editor;

            var blackId = Require(db, s.ExistingSurface, "существующую (чёрную) поверхность");
            var redId = Require(db, s.ProposedSurface, "проектную (красную) поверхность");
            if (blackId == redId)
                throw new UserException("Существующая и проектная поверхности совпадают.");

            // Shifting everything by one point near the data keeps coordinate values small during
            // clipping and the calculation.
            var origin = CivilData.ChooseOrigin(tr, blackId);
            editor.WriteMessage("\nКартограмма: чтение поверхностей...");
            black = CivilData.ReadTin(tr, blackId, origin);
            red = CivilData.ReadTin(tr, redId, origin);

            var warnings = new List<string>();
            var outers = new List<IReadOnlyList<Vec2>>();
            var holes = new List<IReadOnlyList<Vec2>>();

            if (s.Boundary == BoundaryMode.Polylines)
            {
                // Отключённые границы (со снятым флажком) не входят в область картограммы.
                if (s.OuterBoundaries.Count > 0 && !s.OuterBoundaries.Any(b => b.Enabled))
                    throw new UserException("Все внешние границы выключены — включите хотя бы одну в разделе «Границы».");
                // An empty OuterBoundaries list passes the check above and is caught here instead,
                // because nothing gets added to outers. Contours that are enabled but unreadable
                // also end here once all of them have been skipped with a warning.
                ReadContours(db, tr, s.OuterBoundaries, origin, outers, warnings);
                if (outers.Count == 0)
                    throw new UserException("Не выбрана ни одна замкнутая внешняя граница.");
            }
            ReadContours(db, tr, s.Holes, origin, holes, warnings);

            // The domain is derived from the outer contours, the holes and the coverage of both
            // surfaces. Zero area means there is nothing to calculate, which is reported as a user
            // error rather than producing an empty drawing.
            var domain = DomainBuilder.Build(outers, holes, black, red);
            if (Clip.Area(domain) <= 0)
                throw new UserException("Область картограммы пуста: поверхности не перекрываются или граница вне поверхностей.");

            // In linear mode BuildGrid narrows the domain through the ref parameter. The narrowed
            // area is then what is stored in the context and used to compute the pieces.
            var grid = BuildGrid(doc, tr, s, origin, ref domain, out string sig);
            var ctx = new GridContext
            {
                Db = db,
                Key = InputKey(doc, s),
                Grid = grid,
                Domain = domain,
                Origin = origin,
                Signature = sig,
                Pieces = GridPieces.Compute(grid, domain),
                Warnings = warnings,
            };
            // Replaces any cached context for this id, including one that Context still considered
            // valid.
            Contexts[s.Id] = ctx;
            return ctx;
        }

        /// <summary>Подготовленная сетка из кэша (пересоздаётся, если изменился ввод
        /// или открыт другой чертёж).</summary>
        internal static GridContext Context(Doc doc, Transaction tr, CartogramSettings s)
        {
            // The cache is used only when the same database object is open and the input key is
            // unchanged. Otherwise Prepare rebuilds the grid and stores it, and the TINs it reads
            // are discarded here.
            if (Contexts.TryGetValue(s.Id, out var ctx)
                && ReferenceEquals(ctx.Db, doc.Database) && ctx.Key == InputKey(doc, s))
                return ctx;
            Prepare(doc, tr, s, out _, out _);
            return Contexts[s.Id];
        }

        /// <summary>
        /// Counts and messages returned to the caller of BuildGridOnly after the grid is drawn.
        /// </summary>
        public sealed class GridSummary
        {
            public int Pieces;        // Число кусков сетки.
            public int Small;         // Из них мелких, оставшихся без объединения.
            public int Merged;        // Число объединений.
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Только сетка, без расчёта. У ячеек нет расчётных значений, поэтому метки
        /// не рисуются. Расчёт (<see cref="Build"/>) заменит эту сетку метками и цветом.
        /// </summary>
        public static GridSummary BuildGridOnly(Doc doc, CartogramSettings s, bool fresh = true)
        {
            // With fresh true, the surfaces and grid are re-read every time. ApplyGroups passes
            // false, so a grouping edit reuses the cached grid.
            EnsureLicense();
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ctx = fresh ? Prepare(doc, tr, s, out _, out _) : Context(doc, tr, s);
                var summary = new GridSummary();
                // Warnings gathered while the context was prepared are copied first; LoadGroups
                // then appends its own warnings to the same list.
                summary.Warnings.AddRange(ctx.Warnings);

                var groups = LoadGroups(db, tr, s, ctx, summary.Warnings);

                // Everything previously drawn for this cartogram is erased before drawing, and the
                // handle list is replaced with the new drawing's handles.
                EraseEntities(db, tr, s.Id);
                var drawCtx = new DrawContext(db, tr, ctx.Origin, s);
                // A null result tells the drawer there are no calculated values; pieces smaller
                // than MinPieceSide are highlighted only when automatic merging is enabled.
                new CartogramDrawer(drawCtx, ctx.Grid, null, ctx.Domain)
                {
                    Groups = groups,
                    Pieces = ctx.Pieces,
                    HighlightMinSide = s.AutoMergeSmall ? s.MinPieceSide : 0,
                }.DrawGridOnly();
                // Предыдущий расчёт этой картограммы больше не соответствует
                // нарисованному — он сбрасывается; набор объектов сохраняется новый.
                s.LastResult = null;
                DrawingStore.SaveEntityHandles(db, tr, s.Id, drawCtx.Handles);
                DrawingStore.Save(db, tr, s);
                SaveGroups(db, tr, s, ctx, groups, gridBuilt: true);
                tr.Commit();
                // The in-memory detail is dropped only after the commit, together with clearing
                // LastResult. Excel export then refuses until Build runs again.
                LastResults.Remove(s.Id);

                summary.Pieces = ctx.Pieces.Count;
                summary.Merged = groups.Count;
                // Small unmerged pieces are counted only when automatic merging is on, matching
                // the highlight setting passed to the drawer.
                summary.Small = s.AutoMergeSmall
                    ? GridPieces.UnmergedSmall(ctx.Pieces, groups, s.MinPieceSide).Count : 0;
                doc.Editor.WriteMessage($"\nКартограмма «{s.Name}»: сетка — квадратов {summary.Pieces}, объединений {summary.Merged}"
                    + (summary.Small > 0 ? $", мелких кусочков не объединено {summary.Small} (выделены цветом)." : "."));
                foreach (var w in summary.Warnings)
                    doc.Editor.WriteMessage("\n  ! " + w);
                return summary;
            }
        }

        /// <summary>Перестроить картограмму после правки объединений (только сетка или
        /// с метками — в зависимости от того, был ли уже расчёт).</summary>
        internal static void ApplyGroups(Doc doc, CartogramSettings s, GridContext ctx, CellGroups groups)
        {
            // The groups are committed in their own transaction first, because both rebuild paths
            // read groups back from storage through LoadGroups rather than taking this object.
            EnsureLicense();
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                SaveGroups(doc.Database, tr, s, ctx, groups, gridBuilt: true);
                tr.Commit();
            }
            // An existing calculation means labels and colours are on screen, so a full Build
            // redraws them. Otherwise only the grid is redrawn, from the cached context.
            if (s.LastResult != null)
                Build(doc, s);
            else
                BuildGridOnly(doc, s, false);
        }

        /// <summary>
        /// Runs the full pipeline in one transaction: fresh preparation with surfaces, stored
        /// groups, calculation, redraw preserving manual label edits, then saving results, handles
        /// and groups. In-memory caches are updated only after the commit.
        /// </summary>
        public static ResultSummary Build(Doc doc, CartogramSettings s)
        {
            EnsureLicense();
            var db = doc.Database;
            var editor = doc.Editor;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Always a fresh Prepare rather than Context, because the calculation needs the
                // TINs, which the cache does not keep.
                var ctx = Prepare(doc, tr, s, out var black, out var red);
                var warnings = new List<string>(ctx.Warnings);
                var origin = ctx.Origin;
                var domain = ctx.Domain;
                var grid = ctx.Grid;

                // Сохранённые объединения ячеек.
                var groups = LoadGroups(db, tr, s, ctx, warnings);

                editor.WriteMessage($"\nКартограмма: расчёт {grid.Cells.Count} ячеек...");
                // Example for the spacing: with LabelHeightMm 2.5 and MmToUnits 1, thinned labels
                // are spaced 2.5 × 1 × 4 = 10 units apart. The 0.01 floor applies only to tiny
                // text heights, and unthinned labels use 0.001.
                var options = new CalcOptions
                {
                    Method = s.Method,
                    ComputeControl = s.ComputeControl,
                    Transition = s.Transition,
                    TopsoilThickness = s.TopsoilThickness,
                    ApplyTopsoilToPlanning = s.ApplyTopsoil,
                    BoundaryLabels = s.BoundaryLabels,
                    // Прореживание отметок по контуру: шаг = четыре высоты текста отметки;
                    // без прореживания шаг минимальный.
                    BoundaryLabelSpacing = s.ThinBoundaryLabels
                        ? Math.Max(0.01, s.LabelHeightMm * s.MmToUnits * 4) : 1.0 / 1000,
                };
                var calcInput = new CalcInput
                {
                    Existing = black,
                    Proposed = red,
                    Grid = grid,
                    Domain = domain,
                    Options = options,
                };
                // Preparation and grouping warnings are inserted at position 0, so they come
                // before the calculator's own warnings in the report.
                var result = CartogramCalculator.Calculate(calcInput, null);
                result.Warnings.InsertRange(0, warnings);

                // Сдвинутые руками надписи запоминаются и переносятся на новый
                // отрисованный текст.
                var movedLabels = s.KeepMovedLabels
                    ? LabelLeaders.CollectMoved(db, tr, DrawingStore.LoadEntityHandles(db, tr, s.Id))
                    : null;
                // Both label and volume positions must be read before EraseEntities, because they
                // come from the entities listed under the stored handles that are about to be
                // erased.
                var movedVolumes = s.KeepMovedLabels
                    ? LabelLeaders.CollectMoved(db, tr, DrawingStore.LoadEntityHandles(db, tr, s.Id), volumes: true)
                    : null;

                // Ручные отметки (добавленные и скрытые) переживают пересчёт.
                EraseEntities(db, tr, s.Id);
                var drawCtx = new DrawContext(db, tr, origin, s)
                {
                    MovedLabels = movedLabels,
                    MovedVolumes = movedVolumes,
                };
                // Manual edits come from storage: points the user added, and automatic labels the
                // user hid.
                var edits = DrawingStore.LoadLabelEdits(db, tr, s.Id);
                // Рабочая отметка в добавленной точке = проектная − существующая
                // + плодородный слой (если он учитывается).
                double topsoil = s.ApplyTopsoil ? s.TopsoilThickness : 0.0;
                var labelValues = new List<(Vec2 Point, double? Black, double? Red, double? Work)>();
                foreach (var lp in edits.Added)
                {
                    // Added points are stored in drawing coordinates and converted to the
                    // surfaces' local frame before sampling.
                    var local = new Vec2(lp.X - origin.X, lp.Y - origin.Y);
                    var bElev = black.ElevationAt(local);
                    var rElev = red.ElevationAt(local);
                    if (bElev == null && rElev == null)
                    {
                        result.Warnings.Add($"Отметка в точке {lp.X:F2}; {lp.Y:F2} вне поверхностей — пропущена.");
                        continue;
                    }
                    // Example: existing 100.20, proposed 100.50 and topsoil 0.20 give a work mark
                    // of 0.50. If only one surface covers the point, the label keeps that
                    // elevation and has no work mark.
                    labelValues.Add((local, bElev, rElev,
                        bElev != null && rElev != null ? rElev.Value - bElev.Value + topsoil : (double?)null));
                }
                // Пока картограмма рисуется, выноски надписей не отслеживаются.
                LabelLeaders.Suspended = true;
                try
                {
                    new CartogramDrawer(drawCtx, grid, result, domain)
                    {
                        HiddenLabels = edits.Hidden,
                        ExtraLabels = labelValues,
                        Groups = groups,
                        // Куски — те же, что у показанной сетки.
                        Pieces = ctx.Pieces,
                        HighlightMinSide = s.AutoMergeSmall ? s.MinPieceSide : 0,
                    }.Draw();
                }
                finally
                {
                    // Reset in finally so that an exception while drawing does not leave leader
                    // tracking switched off for the rest of the session.
                    LabelLeaders.Suspended = false;
                }
                // Drawing warnings are appended last, after the calculation warnings.
                result.Warnings.AddRange(drawCtx.Warnings);

                // The summary is stored in the settings, so after the commit it is persisted with
                // the drawing; statements and Excel export depend on it being non-null. BuiltAt is
                // local time.
                s.LastResult = new ResultSummary
                {
                    Fill = result.TotalFill,
                    Cut = result.TotalCut,
                    Area = result.TotalArea,
                    ControlFill = result.ControlFill,
                    ControlCut = result.ControlCut,
                    DeviationPercent = result.ControlDeviationPercent,
                    Cells = result.Cells.Count,
                    FallbackCells = result.FallbackCells,
                    Seconds = result.Elapsed.TotalSeconds,
                    BuiltAt = System.DateTime.Now,
                    Method = result.Method,
                    Warnings = result.Warnings.ToList(),
                };
                DrawingStore.SaveEntityHandles(db, tr, s.Id, drawCtx.Handles);
                DrawingStore.Save(db, tr, s);
                SaveGroups(db, tr, s, ctx, groups, gridBuilt: true);
                tr.Commit();

                // The detail kept here is what ExportExcel uses for its cell and node sheets. The
                // groups are kept too, to number each group in that export.
                LastResults[s.Id] = (result, grid, origin);
                LastGroups[s.Id] = groups;
                // Russian formatting puts a space between digit groups and a comma before
                // decimals, so 12345.67 prints as 12 345,7 with N1.
                var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
                editor.WriteMessage($"\nКартограмма «{s.Name}»: насыпь {result.TotalFill.ToString("N1", ru)} м³, "
                    + $"выемка {result.TotalCut.ToString("N1", ru)} м³, "
                    + $"площадь {result.TotalArea.ToString("N0", ru)} м² "
                    + $"({result.Elapsed.TotalSeconds.ToString("F1", ru)} с).");
                // The count printed is labelValues.Count, so added points that fell outside both
                // surfaces are not included.
                if (edits.Added.Count > 0 || edits.Hidden.Count > 0)
                    editor.WriteMessage($"\n  Отметки: вставленных вручную {labelValues.Count}, "
                        + $"удалённых автоматических {edits.Hidden.Count}.");
                foreach (var w in result.Warnings)
                    editor.WriteMessage("\n  ! " + w);

                return s.LastResult;
            }
        }

        // ------------------------------------------------------------------

        private static CartogramGrid BuildGrid(Doc doc, Transaction tr, CartogramSettings s, Vec2 origin,
            ref Clipper2Lib.PathsD domain, out string signature)
        {
            // Returns the grid in local coordinates, and sets the signature that decides whether
            // stored groups still fit.
            var db = doc.Database;
            switch (s.Type)
            {
                case CartogramType.Area:
                {
                    // Rotation and base point start at zero for any rotation mode other than Ucs
                    // and Custom.
                    if (s.StepX <= 0 || s.StepY <= 0)
                        throw new UserException("Шаг сетки должен быть больше нуля.");
                    double rotation = 0;
                    Vec2 basePoint = new Vec2(0, 0);
                    switch (s.Rotation)
                    {
                        case RotationMode.Ucs:
                        {
                            var ucs = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
                            // The grid angle follows the UCS X axis. For example, an X axis of (0,
                            // 1) gives Atan2(1, 0) = π/2, a grid turned 90°.
                            rotation = Math.Atan2(ucs.Xaxis.Y, ucs.Xaxis.X);
                            basePoint = new Vec2(ucs.Origin.X, ucs.Origin.Y);
                            break;
                        }
                        case RotationMode.Custom:
                            // Degrees to radians: 30° becomes about 0.5236.
                            rotation = s.AngleDeg * Math.PI / 180.0;
                            break;
                    }
                    // A manual base point replaces both the zero default and the UCS origin; the
                    // rotation is kept.
                    if (!s.AutoBasePoint)
                        basePoint = new Vec2(s.BaseX, s.BaseY);
                    // Only step, rotation and base point enter the signature, so reshaping the
                    // boundaries keeps stored groups. Those groups are then checked by Normalize
                    // instead.
                    signature = string.Join("|", "A", F(s.StepX), F(s.StepY), F(rotation),
                        F(basePoint.X), F(basePoint.Y));
                    var contourPoints = domain.SelectMany(p => p.Select(q => new Vec2(q.x, q.y)));
                    try
                    {
                        // The base point is moved into the local frame by subtracting the origin,
                        // as the domain's bounds and contour points already are.
                        return GridBuilder.BuildArea(
                            Clip.Bounds(domain), contourPoints,
                            basePoint - origin, rotation, s.StepX, s.StepY);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Grid construction failures are shown to the engineer with the builder's
                        // message unchanged.
                        throw new UserException(ex.Message);
                    }
                }
                default: // Linear
                {
                    var ax = Require(db, s.Axis, "ось (трассу или полилинию)");
                    var axis = CivilData.ReadAxis(tr, ax, origin);
                    // Missing station limits default to the axis ends, then both limits are
                    // clamped to the axis. For example, axis 0..500 with a start of −20 and an end
                    // of 600 becomes 0..500. Fewer than 0.001 units left is rejected.
                    double from = s.StationStart ?? axis.Start;
                    double to = s.StationEnd ?? axis.End;
                    from = Math.Max(axis.Start, Math.Min(axis.End, from));
                    to = Math.Max(axis.Start, Math.Min(axis.End, to));
                    if (to - from < 1e-3)
                        throw new UserException("Пустой диапазон пикетов.");
                    if (s.StationStep <= 0 || s.OffsetStep <= 0)
                        throw new UserException("Шаги сетки должны быть больше нуля.");
                    if (s.WidthLeft + s.WidthRight <= 0)
                        throw new UserException("Ширина полосы должна быть больше нуля.");

                    // The axis handle is part of the signature, so choosing another axis discards
                    // stored groups even with identical numbers.
                    signature = string.Join("|", "L", s.Axis?.Handle, F(from), F(to),
                        F(s.StationStep), F(s.WidthLeft), F(s.WidthRight), F(s.OffsetStep));
                    var stations = GridBuilder.Range(from, to, s.StationStep, true);
                    // Left widths become negative offsets. WidthLeft 10 and WidthRight 15 give
                    // offsets from −10 to 15.
                    var offsets = GridBuilder.Range(-s.WidthLeft, s.WidthRight, s.OffsetStep, true);
                    var grid = GridBuilder.BuildLinear(axis.Map, stations, offsets, axis.Label);
                    // Область картограммы ограничивается полосой ячеек сетки.
                    var paths = new Clipper2Lib.PathsD();
                    foreach (var cell in grid.Cells)
                        paths.Add(Clip.ToPath(cell.Corners));
                    // The domain is cut down to the union of all cell outlines, so nothing outside
                    // the strip along the axis is calculated. The result is returned to Prepare
                    // through the ref parameter.
                    domain = Clip.Intersect(domain, Clip.Union(paths));
                    if (Clip.Area(domain) <= 0)
                        throw new UserException("Полоса вдоль оси не пересекает поверхности.");
                    return grid;
                }
            }
        }

        private static ObjectId Require(Database db, EntityRef r, string what)
        {
            // Two distinct errors: nothing was ever picked, or the picked object's handle no
            // longer resolves in this drawing. The second message uses the stored name so the user
            // can recognise which object it was.
            if (r == null || string.IsNullOrEmpty(r.Handle))
                throw new UserException($"Не выбрана {what}.");
            var id = CivilData.Resolve(db, r.Handle);
            if (id.IsNull)
                throw new UserException($"Объект «{r.Name}» не найден в чертеже. Выберите {what} заново.");
            return id;
        }

        private static void ReadContours(Database db, Transaction tr, List<EntityRef> refs,
            Vec2 origin, List<IReadOnlyList<Vec2>> output, List<string> warnings)
        {
            // A null list is treated as empty. Disabled entries are skipped silently, while
            // deleted or unreadable contours add a warning and are skipped too, so one bad contour
            // does not stop the build.
            foreach (var r in refs ?? new List<EntityRef>())
            {
                if (!r.Enabled) continue;
                var id = CivilData.Resolve(db, r.Handle);
                if (id.IsNull)
                {
                    warnings.Add($"Контур {r.Name} удалён из чертежа и пропущен.");
                    continue;
                }
                // On failure the reader returns null and explains why in warn; the points it does
                // return are already in local coordinates.
                var pts = CivilData.ReadClosedCurve(tr, id, origin, out var warn);
                if (pts == null) { warnings.Add(warn); continue; }
                output.Add(pts);
            }
        }

        /// <summary>Удалить объекты картограммы (по сохранённому списку, с проверкой метки
        /// принадлежности).</summary>
        public static int EraseEntities(Database db, Transaction tr, string id)
        {
            int erased = 0;
            // Only objects still tagged with this cartogram id are erased. A handle that resolves
            // to something else, or to an object without the tag, is left alone.
            foreach (var h in DrawingStore.LoadEntityHandles(db, tr, id))
            {
                var oid = CivilData.Resolve(db, h);
                if (oid.IsNull) continue;
                // Objects on locked layers are opened too; erased objects and handles that no longer
                // resolve give a null id and are skipped above.
                var obj = tr.GetObject(oid, OpenMode.ForRead, false, true);
                if (DrawingStore.GetTag(obj) != id) continue;
                obj.UpgradeOpen();
                obj.Erase();
                erased++;
            }
            // The stored list is cleared in every case, including handles that were skipped, so
            // the caller must save the handles of whatever it draws next.
            DrawingStore.SaveEntityHandles(db, tr, id, Array.Empty<string>());
            return erased;
        }

        public static void Delete(Doc doc, CartogramSettings s, bool removeDefinition)
        {
            EnsureLicense();
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Drawn objects are always erased. With removeDefinition the stored settings go
                // too; otherwise the settings stay, with the result cleared and the grid marked as
                // not shown.
                EraseEntities(doc.Database, tr, s.Id);
                if (removeDefinition)
                    DrawingStore.Delete(doc.Database, tr, s.Id);
                else
                {
                    s.LastResult = null;
                    DrawingStore.Save(doc.Database, tr, s);
                    // Сетка больше не показана — снимаем признак построения.
                    var saved = DrawingStore.LoadGridState(doc.Database, tr, s.Id);
                    // The grid state is written only when the flag actually changes; the stored
                    // groups and signature are kept.
                    if (saved.GridBuilt)
                    {
                        saved.GridBuilt = false;
                        DrawingStore.SaveGridState(doc.Database, tr, s.Id, saved);
                    }
                }
                tr.Commit();
            }
            // In-memory results and groups are always dropped. The prepared grid is dropped only
            // with the definition, since its inputs have not changed otherwise.
            LastResults.Remove(s.Id);
            LastGroups.Remove(s.Id);
            if (removeDefinition)
                Contexts.Remove(s.Id);
        }

        /// <summary>
        /// Persists the settings alone, with no license check and nothing redrawn.
        /// </summary>
        public static void Save(Doc doc, CartogramSettings s)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                DrawingStore.Save(doc.Database, tr, s);
                tr.Commit();
            }
        }

        /// <summary>Входные данные ведомости объёмов по картограмме и её настройкам.</summary>
        public static StatementInput StatementInput(CartogramSettings s)
        {
            var st = s.Statement;
            // Without a stored result, planning fill and cut are zero.
            var fromGrid = s.LastResult;
            return new StatementInput
            {
                TerritoryName = st.TerritoryName,
                PlanningFill = fromGrid?.Fill ?? 0,
                PlanningCut = fromGrid?.Cut ?? 0,
                DisplacedBuildings = st.DisplacedBuildings,
                DisplacedRoads = st.DisplacedRoads,
                DisplacedRailways = st.DisplacedRailways,
                DisplacedUtilities = st.DisplacedUtilities,
                DisplacedDrainage = st.DisplacedDrainage,
                DisplacedTopsoilGreening = st.DisplacedTopsoilGreening,
                HighFloorsFill = st.HighFloorsFill,
                CompactionCoefficient = st.CompactionCoefficient,
                UnsuitableSoil = st.UnsuitableSoil,
                // По умолчанию — из картограммы: площадь × толщина (без округления).
                TopsoilTotal = st.TopsoilTotalOverride ?? (fromGrid?.Area ?? 0) * s.TopsoilThickness,
                TopsoilForGreening = st.TopsoilForGreening,
                RoundTo = st.RoundTo,
            };
        }

        public static void InsertStatementTable(Doc doc, CartogramSettings s, Point3d position)
        {
            EnsureLicense();
            if (s.LastResult == null)
                throw new UserException("Сначала постройте картограмму.");
            // The rows come from the stored result and statement settings, so the table reflects
            // the last Build and not the current surfaces.
            var rows = EarthworkStatement.Build(StatementInput(s));
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The drawing context gets a zero origin rather than a cartogram origin, and the
                // position is passed as picked.
                var ctx = new DrawContext(doc.Database, tr, Vec2.Zero, s);
                StatementTableDrawer.Insert(ctx, position, rows, s);
                var handles = DrawingStore.LoadEntityHandles(doc.Database, tr, s.Id);
                // New handles are appended to the stored list rather than replacing it, so the
                // cartogram's handles stay registered and the table joins them for later erasing.
                handles.AddRange(ctx.Handles);
                DrawingStore.SaveEntityHandles(doc.Database, tr, s.Id, handles);
                tr.Commit();
            }
        }

        public static void ExportExcel(CartogramSettings s, string path)
        {
            EnsureLicense();
            if (s.LastResult == null)
                throw new UserException("Сначала постройте картограмму.");
            var book = new XlsxWriter();
            // The statement sheet has a merged title row and a two-row header: Quantity spans the
            // fill and cut columns, while the name and note cells span both header rows.
            var sheet = book.AddSheet("Ведомость").Columns(70, 16, 16, 18);
            sheet.StyledRow(XlsxWriter.Style.Bold, $"Ведомость объемов земляных масс — {s.Name}", null, null, null)
                .Merge("A1:D1");
            sheet.StyledRow(XlsxWriter.Style.Header, "Наименование грунта",
                    $"Количество, м³ ({s.Statement.TerritoryName})", null, "Примечание")
                .Merge("B2:C2").Merge("A2:A3").Merge("D2:D3");
            sheet.StyledRow(XlsxWriter.Style.Header, null, "Насыпь (+)", "Выемка (−)", null);
            foreach (var row in EarthworkStatement.Build(StatementInput(s)))
            {
                // Nested rows are indented and numbered with a parenthesis. Level 1, number "a"
                // gives "    a) " followed by the title; top-level rows get the number and a
                // space.
                string title = (row.Level > 0 ? "    " + row.Number + ") " : row.Number + " ") + row.Title;
                // Empty fill or cut values are written as a dash, and totals rows are bold.
                sheet.StyledRow(row.IsTotal ? XlsxWriter.Style.Bold : XlsxWriter.Style.Normal,
                    title, row.Fill ?? (object)"–", row.Cut ?? (object)"–", row.Note);
            }

            // Лист итогов: ведомость — «бумага», машинная обработка — с этого листа.
            var summary = s.LastResult;
            var totals = book.AddSheet("Итоги").Columns(40, 18);
            totals.StyledRow(XlsxWriter.Style.Header, "Показатель", "Значение");
            totals.Row("Картограмма", s.Name);
            totals.Row("Метод расчёта",
                summary.Method == VolumeMethod.Squares ? "Метод квадратов" : "Точный (TIN)");
            totals.Row("Насыпь, м³", summary.Fill);
            totals.Row("Выемка, м³", summary.Cut);
            // Balance is fill minus cut: 1500 m³ of fill and 1200 m³ of cut give +300.
            totals.Row("Баланс (насыпь − выемка), м³", summary.Fill - summary.Cut);
            totals.Row("Площадь, м²", summary.Area);
            // The method deviation row appears only when the calculation produced one.
            if (summary.DeviationPercent.HasValue)
                totals.Row("Расхождение методов, %",
                    XlsxWriter.Cell(summary.DeviationPercent.Value, XlsxWriter.Style.Decimal));
            totals.Row("Дата расчёта", summary.BuiltAt.ToString("dd.MM.yyyy HH:mm"));

            // Подробная выгрузка последнего расчёта: каждая ячейка и каждый узел —
            // отдельной строкой, координаты абсолютные (как в чертеже).
            if (LastResults.TryGetValue(s.Id, out var detail))
            {
                var cells = book.AddSheet("Квадраты").Columns(10, 10, 14, 14, 14, 16, 16);
                cells.StyledRow(XlsxWriter.Style.Header,
                    "Столбец", "Строка", "Площадь, м²", "Насыпь, м³", "Выемка, м³", "Метод", "Объединение");
                // Номер группы по квадрату — из объединений.
                var groupOf = new Dictionary<int, int>();
                // Groups are numbered from 1 in enumeration order, and each cell index maps to its
                // group number. Cells outside any group get an empty cell in the sheet.
                if (LastGroups.TryGetValue(s.Id, out var groups))
                {
                    int n = 0;
                    foreach (var g in groups.Groups)
                    {
                        n++;
                        foreach (var i in g)
                            groupOf[i] = n;
                    }
                }
                // Cells are sorted by column, then row. Indices are written one-based, so column 0
                // appears as 1.
                foreach (var c in detail.Result.Cells.OrderBy(c => c.Col).ThenBy(c => c.Row))
                {
                    cells.Row(c.Col + 1, c.Row + 1,
                        XlsxWriter.Cell(c.Area, XlsxWriter.Style.Decimal),
                        XlsxWriter.Cell(c.Fill, XlsxWriter.Style.Decimal),
                        XlsxWriter.Cell(c.Cut, XlsxWriter.Style.Decimal),
                        c.MethodUsed == VolumeMethod.Squares ? "Квадраты" : "Точный",
                        groupOf.TryGetValue(c.CellIndex, out var g) ? (object)g : "");
                }
                var nodes = book.AddSheet("Узлы").Columns(10, 10, 16, 16, 14, 14, 14);
                nodes.StyledRow(XlsxWriter.Style.Header,
                    "Столбец", "Строка", "X", "Y", "Чёрная", "Красная", "Рабочая");
                // Result nodes and grid nodes are read by the same index i. Nodes outside the
                // domain are omitted, and coordinates have the origin added back to become drawing
                // coordinates.
                for (int i = 0; i < detail.Result.Nodes.Length; i++)
                {
                    var node = detail.Result.Nodes[i];
                    if (!node.InDomain) continue;
                    var gridNode = detail.Grid.Nodes[i];
                    nodes.Row(gridNode.Col + 1, gridNode.Row + 1,
                        XlsxWriter.Cell(gridNode.Point.X + detail.Origin.X, XlsxWriter.Style.Decimal),
                        XlsxWriter.Cell(gridNode.Point.Y + detail.Origin.Y, XlsxWriter.Style.Decimal),
                        Num(node.Black), Num(node.Red), Num(node.Work));
                }
                foreach (var bp in detail.Result.BoundaryPoints)
                {
                    // Boundary points have no column or row. The first column tells grid-outline
                    // corners (vertices) from other contour points, and the row cell stays blank.
                    nodes.Row(bp.IsVertex ? "угол" : "контур", "",
                        XlsxWriter.Cell(bp.Point.X + detail.Origin.X, XlsxWriter.Style.Decimal),
                        XlsxWriter.Cell(bp.Point.Y + detail.Origin.Y, XlsxWriter.Style.Decimal),
                        Num(bp.Black), Num(bp.Red), Num(bp.Work));
                }
            }

            book.Save(path);
        }

        /// <summary>
        /// A missing elevation is written as a dash in normal style; a value is written as a
        /// decimal cell.
        /// </summary>
        private static (object Value, XlsxWriter.Style Style) Num(double? v) =>
            v == null
                ? XlsxWriter.Cell("–", XlsxWriter.Style.Normal)
                : XlsxWriter.Cell(v.Value, XlsxWriter.Style.Decimal);
    }
}
