/*
 * Runs the interactive commands that merge and split grid cells, merge undersized pieces and undo
 * those changes. Each command loads the current grid context and groups through
 * CartogramService.Groups and changes the CellGroups. It pushes a snapshot through Remember before
 * that change and then hands the result to CartogramService.ApplyGroups. Undo pops the latest
 * snapshot and restores it only if the grid signature still matches. The nested Marks class draws
 * temporary highlights and arrows while the user picks, and removes them when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Clipper2Lib;
using Obbeto.Civil.Drawing;
using Obbeto.Civil.Model;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Obbeto.Civil.Services
{
    /// <summary>
    /// Объединение и разъединение квадратов сетки
    /// (подробнее — <see cref="CellGroups"/> и <see cref="GridPieces.ProposeSmall"/>).
    /// </summary>
    internal static class MergeService
    {
        /// <summary>Снимки группировок для отмены; живут на время работы программы.</summary>
        private static readonly Dictionary<string, Stack<(string Signature, string Groups)>> History =
            new Dictionary<string, Stack<(string, string)>>();

        /// <summary>
        /// Returns false for a null id or a cartogram with no snapshots.
        /// </summary>
        public static bool CanUndo(string id) => id != null && History.TryGetValue(id, out var s) && s.Count > 0;

        /// <summary>
        /// Creates the cartogram's stack on first use. Call it before the groups change, because it
        /// saves their current state.
        /// </summary>
        private static void Remember(CartogramSettings s, CartogramService.GridContext ctx, CellGroups groups)
        {
            if (!History.TryGetValue(s.Id, out var stack)) History[s.Id] = stack = new Stack<(string, string)>();
            stack.Push((ctx.Signature, groups.Serialize(ctx.Grid)));
        }

        public static string Merge(Document doc, CartogramSettings s)
        {
            var (ctx, groups, _) = CartogramService.Groups(doc, s);
            var ed = doc.Editor;
            // The selection holds cell indices. Merged cells are always added or removed together
            // with their whole group.
            var selected = new HashSet<int>();
            // The using block removes the highlights on every exit, including a cancel that
            // returns from inside the loop.
            using (var marks = new Marks(s))
            {
                while (true)
                {
                    // AllowNone lets a bare Enter come back as PromptStatus.None, which ends the
                    // picking and starts the merge.
                    var p = new PromptPointOptions(selected.Count == 0
                        ? "\nУкажите квадраты для объединения (щелчок внутри квадрата; повторный — снять выбор): "
                        : $"\nВыбрано квадратов: {selected.Count}. Укажите ещё или [Enter — объединить]: ") { AllowNone = true };
                    var r = ed.GetPoint(p);
                    if (r.Status == PromptStatus.None) break;                       // Enter — объединить
                    // Esc or any other status besides OK and None cancels without touching the
                    // groups.
                    if (r.Status != PromptStatus.OK) return "Объединение отменено";
                    int cell = Hit(ed, ctx, r.Value);
                    if (cell < 0) { ed.WriteMessage("\nВ этой точке нет квадрата картограммы."); continue; }
                    // Щелчок по квадрату, входящему в выбор, снимает с него отметку.
                    // Щелчок по объединённому квадрату отмечает объединение целиком.
                    var members = groups.Members(cell);
                    // This is a toggle. If every member is already selected, all are removed;
                    // otherwise the missing ones are added. For example, with group {4,5}
                    // selected, clicking cell 5 deselects both 4 and 5.
                    if (members.All(selected.Contains))
                        foreach (int c in members) selected.Remove(c);
                    else
                        foreach (int c in members) selected.Add(c);
                    // All selected cells are redrawn in color 2 after each click.
                    marks.Show(ctx, selected, 2);
                }
            }
            // Each group counts once, by its lowest member. Selecting only cells 4 and 5 of an
            // existing group {4,5} gives 1, so that merge is rejected.
            var roots = selected.Select(c => groups.IsGrouped(c) ? groups.Members(c).Min() : c).Distinct().Count();
            if (roots < 2) return "Для объединения выберите хотя бы два квадрата";
            // The cells must form one piece joined by shared sides; touching only at corners is
            // not enough.
            if (!CellGroups.Connected(selected, ctx.Adjacent)) return "Квадраты не объединены: они должны примыкать друг к другу сторонами";
            // The snapshot is pushed only after every check has passed, so a rejected merge leaves
            // nothing to undo.
            Remember(s, ctx, groups);
            groups.Merge(selected);
            CartogramService.ApplyGroups(doc, s, ctx, groups);
            // When a result already exists, the message adds that the cartogram was recalculated.
            return $"Квадраты объединены ({selected.Count})"
                + (s.LastResult != null ? ", картограмма пересчитана" : "");
        }

        public static string Split(Document doc, CartogramSettings s)
        {
            var (ctx, groups, _) = CartogramService.Groups(doc, s);
            // Without any groups the command stops before prompting.
            if (groups.Count == 0) return "В сетке нет объединённых квадратов";
            var ed = doc.Editor;
            // A click on empty space or on an ungrouped cell only prints a message and asks again.
            // Any non-OK status ends the command.
            while (true)
            {
                var r = ed.GetPoint(new PromptPointOptions("\nУкажите объединённый квадрат, который нужно разъединить: "));
                if (r.Status != PromptStatus.OK) return "Отменено";
                int cell = Hit(ed, ctx, r.Value);
                if (cell < 0) { ed.WriteMessage("\nВ этой точке нет квадрата картограммы."); continue; }
                if (!groups.IsGrouped(cell)) { ed.WriteMessage("\nЭтот квадрат не объединён с другими."); continue; }
                // The group size is read before Split breaks the group up.
                int n = groups.Members(cell).Count;
                Remember(s, ctx, groups);
                groups.Split(cell);
                CartogramService.ApplyGroups(doc, s, ctx, groups);
                return $"Объединение из {n} квадратов разъединено" + (s.LastResult != null ? ", картограмма пересчитана" : "");
            }
        }

        /// <summary>
        /// Предлагает объединить квадраты-кусочки со стороной меньше заданной.
        /// Все принятые предложения объединяются за один раз.
        /// </summary>
        public static string MergeSmall(Document doc, CartogramSettings s)
        {
            // A side that is zero or negative would make no piece count as small, so the command
            // asks for a value instead.
            if (s.MinPieceSide <= 0) return "Задайте минимальную сторону кусочка (в разделе сетки)";
            var (ctx, groups, _) = CartogramService.Groups(doc, s);
            var proposals = GridPieces.ProposeSmall(ctx.Grid, ctx.Domain, ctx.Pieces, groups,
                s.MinPieceSide, out var noNeighbor);
            var ed = doc.Editor;
            // The side is formatted in Russian style with at most two decimals; 2.5 shows as
            // "2,5".
            string minSideText = s.MinPieceSide.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
            // With no proposals, the message tells whether small pieces exist but have no
            // neighbour, or whether there are none.
            if (proposals.Count == 0)
                return noNeighbor.Count > 0
                    ? $"Мелких кусочков, которые можно объединить, нет (без соседей: {noNeighbor.Count})"
                    : $"Кусочков со стороной меньше {minSideText} м нет";
            string answer;
            using (var marks = new Marks(s))
            {
                marks.ShowProposals(ctx, proposals);
                ed.WriteMessage($"\nНайдено мелких кусочков (сторона меньше {minSideText} м): {proposals.Count}. "
                    + "На чертеже стрелка ведёт от кусочка к квадрату, с которым он объединится.");
                if (noNeighbor.Count > 0)
                    ed.WriteMessage($"\nКусочков без соседей (объединить не с чем): {noNeighbor.Count}.");
                var ko = new PromptKeywordOptions("\nОбъединить, как показано? [Да/Нет] <Да>: ") { AllowNone = true };
                ko.Keywords.Add("Да"); ko.Keywords.Add("Нет");
                var k = ed.GetKeywords(ko);
                // Enter means yes, a typed keyword is taken as is, and Esc or anything else counts
                // as no.
                answer = k.Status == PromptStatus.None ? "Да" : k.Status == PromptStatus.OK ? k.StringResult : "Нет";
            }
            // The answer is read after the using block, so the arrows are gone before anything is
            // applied.
            if (answer != "Да") return s.AutoMergeSmall
                ? "Мелкие кусочки не объединены — они выделены цветом; объедините их кнопкой «Объединить»"
                : "Мелкие кусочки не объединены";
            // One snapshot covers the whole batch, so a single Undo reverts all the accepted
            // merges.
            Remember(s, ctx, groups);
            foreach (var pr in proposals) groups.Merge(new[] { pr.Small, pr.Target });
            CartogramService.ApplyGroups(doc, s, ctx, groups);
            return $"Объединено мелких кусочков: {proposals.Count}" + (s.LastResult != null ? ", картограмма пересчитана" : "");
        }

        public static string Undo(Document doc, CartogramSettings s)
        {
            if (!History.TryGetValue(s.Id, out var stack) || stack.Count == 0) return "Нечего отменять";
            // The snapshot is popped before the check, so a rejected one is gone.
            var (sig, text) = stack.Pop();
            var (ctx, _, _) = CartogramService.Groups(doc, s);
            // If the grid has changed, every older snapshot is stale too, so the whole stack is
            // cleared.
            if (sig != ctx.Signature) { stack.Clear(); return "Сетка изменилась — прежние объединения восстановить нельзя"; }
            // The restored groups are normalized against the current pieces and adjacency before
            // they are applied.
            var groups = CellGroups.Parse(text, ctx.Grid);
            groups.Normalize(ctx.Pieces, ctx.Adjacent);
            CartogramService.ApplyGroups(doc, s, ctx, groups);
            return "Изменение отменено" + (stack.Count > 0 ? $" (можно отменить ещё {stack.Count})" : "");
        }

        /// <summary>Номер квадрата под точкой щелчка (точка задана в текущей ПСК).</summary>
        private static int Hit(Editor ed, CartogramService.GridContext ctx, Autodesk.AutoCAD.Geometry.Point3d ucsPoint)
        {
            // The click point is converted from UCS to world. The grid origin is then subtracted,
            // because cells and pieces are held in coordinates relative to that origin.
            var world = ucsPoint.TransformBy(ed.CurrentUserCoordinateSystem);
            return GridPieces.CellAt(ctx.Grid, ctx.Pieces, new Vec2(world.X - ctx.Origin.X, world.Y - ctx.Origin.Y));
        }

        /// <summary>Подсветка выбранных квадратов на чертеже (transient, не сохраняется в файл).</summary>
        private sealed class Marks : IDisposable
        {
            /// <summary>
            /// The width is 0.7 × MmToUnits with a floor of 0.05. MmToUnits = 1 gives 0.7, and 0.05
            /// gives 0.035, which is raised to 0.05.
            /// </summary>
            private readonly double _lineWidth;
            private readonly List<Entity> _items = new List<Entity>();
            public Marks(CartogramSettings s) { _lineWidth = Math.Max(0.05, 0.7 * s.MmToUnits); }

            public void Show(CartogramService.GridContext ctx, IEnumerable<int> cells, short color)
            {
                // Each call replaces the earlier highlights, so a cell that has been deselected
                // disappears.
                Clear();
                foreach (int c in cells)
                    if (ctx.Pieces.TryGetValue(c, out var piece))
                        Outline(ctx, piece.Region, color);
                Refresh();
            }

            /// <summary>Контур каждого мелкого кусочка + стрелка к квадрату, с которым он объединится.</summary>
            public void ShowProposals(CartogramService.GridContext ctx, List<MergeProposal> proposals)
            {
                Clear();
                foreach (var m in proposals)
                {
                    // Small pieces are outlined in color 30. Each arrow runs between interior
                    // points of the two pieces.
                    Outline(ctx, ctx.Pieces[m.Small].Region, 30);
                    var from = CartogramDrawer.InteriorPoint(ctx.Pieces[m.Small].Region, ctx.Grid.Cells[m.Small].Center);
                    var to = CartogramDrawer.InteriorPoint(ctx.Pieces[m.Target].Region, ctx.Grid.Cells[m.Target].Center);
                    Arrow(ctx, from, to);
                }
                Refresh();
            }

            private void Outline(CartogramService.GridContext ctx, PathsD region, short color)
            {
                foreach (var path in region)
                {
                    // Paths with fewer than three points cannot form a closed outline and are
                    // skipped.
                    if (path.Count < 3) continue;
                    var pl = new Polyline(path.Count);
                    for (int i = 0; i < path.Count; i++)
                        pl.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(path[i].x + ctx.Origin.X, path[i].y + ctx.Origin.Y), 0, _lineWidth, _lineWidth);
                    pl.Closed = true;
                    pl.ColorIndex = color;
                    Add(pl);
                }
            }

            private void Arrow(CartogramService.GridContext ctx, Vec2 a, Vec2 b)
            {
                Autodesk.AutoCAD.Geometry.Point2d P(Vec2 v) => new Autodesk.AutoCAD.Geometry.Point2d(v.X + ctx.Origin.X, v.Y + ctx.Origin.Y);
                var d = b - a; double len = d.Length;
                // An arrow with near-zero length, where the two points coincide, would give an
                // undefined direction, so it is not drawn.
                if (len < 1e-6) return;
                var u = d / len;
                // The head is the smaller of 35 % of the length and eight line widths. A length of
                // 10 with a width of 0.7 gives min(3.5, 5.6) = 3.5.
                double head = Math.Min(len * 0.35, _lineWidth * 8);
                var tip = b; var back = tip - u * head;          // стрелка заходит внутрь квадрата-цели
                var pl = new Polyline(3);
                pl.AddVertexAt(0, P(a), 0, _lineWidth, _lineWidth);
                // The segment from back to tip narrows from head × 0.6 to 0, which draws the
                // arrowhead as a tapered polyline segment.
                pl.AddVertexAt(1, P(back), 0, head * 0.6, 0);
                pl.AddVertexAt(2, P(tip), 0, 0, 0);
                pl.ColorIndex = 30;
                Add(pl);
            }

            private void Add(Entity e)
            {
                _items.Add(e);
                // Each entity is kept in _items so that Clear can erase and dispose it later.
                TransientManager.CurrentTransientManager.AddTransient(e, TransientDrawingMode.DirectTopmost, 128,
                    new Autodesk.AutoCAD.Geometry.IntegerCollection());
            }

            private void Clear()
            {
                foreach (var e in _items)
                {
                    // Errors from EraseTransient are swallowed, so one failure cannot keep the
                    // remaining entities from being disposed.
                    try { TransientManager.CurrentTransientManager.EraseTransient(e, new Autodesk.AutoCAD.Geometry.IntegerCollection()); } catch { }
                    e.Dispose();
                }
                _items.Clear();
            }

            private static void Refresh()
            {
                // The active editor's screen is refreshed so the change shows at once. Errors, or
                // the absence of an active document, are ignored.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.UpdateScreen(); } catch { }
            }

            public void Dispose()
            {
                // Disposal erases and disposes every mark, then refreshes the screen.
                Clear();
                Refresh();
            }
        }
    }
}
