/*
 * AutoCAD commands of the OBBETO group that rebuild and list the cartograms stored in the active
 * drawing and add, delete or restore their labels. KG only shows the palette. The other commands
 * take the active document and return when there is none, and all of them except KG_LIST also stop
 * when the licence check fails. Cartogram settings come from DrawingStore.LoadAll. Building and
 * label work go to CartogramService and LabelService, and results and errors are written to the
 * command line. PickCartogram links a picked entity back to a cartogram through its stored tag and
 * is shared by the label commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obbeto.Civil.Model;
using Obbeto.Civil.Services;
using Obbeto.Civil.Storage;
using Obbeto.Civil.UI;

namespace Obbeto.Civil;

public sealed class Commands
{
    /// <summary>Открыть окно инструментов.</summary>
    [CommandMethod("OBBETO", "KG", CommandFlags.Modal)]
    public void ShowPalette() => PaletteHost.Show();

    /// <summary>Перестроить все картограммы в чертеже.</summary>
    [CommandMethod("OBBETO", "KG_REBUILD", CommandFlags.Modal)]
    public void RebuildAll()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        var ed = doc.Editor;
        // Licensed prints the deny reason itself, so the command only has to return.
        if (!Licensed(ed))
            return;
        var all = DrawingStore.LoadAll(doc.Database);
        if (all.Count == 0)
        {
            ed.WriteMessage("\nВ чертеже нет картограмм.");
            return;
        }
        int done = 0;
        // Each cartogram is built on its own: a failure is reported under its name and the loop
        // goes on, so done counts only successful builds; three cartograms with one failure print
        // "2 из 3".
        foreach (var c in all)
        {
            try { CartogramService.Build(doc, c); done++; }
            catch (UserException ex) { ed.WriteMessage($"\n«{c.Name}»: {ex.Message}"); }
            catch (Exception ex) { ed.WriteMessage($"\n«{c.Name}»: ошибка — {ex.Message}"); }
        }
        ed.WriteMessage($"\nПерестроено картограмм: {done} из {all.Count}.");
        // The display is regenerated once, after all builds.
        ed.Regen();
    }

    /// <summary>Добавить отметку к картограмме в указанной точке.</summary>
    [CommandMethod("OBBETO", "KG_LABEL_ADD", CommandFlags.Modal)]
    public void AddLabels()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        var ed = doc.Editor;
        if (!Licensed(ed))
            return;
        var all = DrawingStore.LoadAll(doc.Database);
        // CollectLabels gathers the labels already present for the loaded cartograms; an empty
        // result is reported as there being no built cartograms.
        var labels = LabelService.CollectLabels(doc.Database, all);
        if (labels.Count == 0)
        {
            ed.WriteMessage("\nВ чертеже нет построенных картограмм.");
            return;
        }
        CartogramSettings? target = null;
        // Only cartograms that own at least one collected label are candidates; when exactly one
        // qualifies it is chosen without a prompt.
        var tagged = all.Where(c => labels.Any(l => l.CartogramId == c.Id)).ToList();
        if (tagged.Count == 1)
        {
            target = tagged[0];
        }
        else
        {
            target = PickCartogram(doc, tagged, "\nВыберите любой объект картограммы, к которой добавить отметки: ");
            if (target == null)
                return;
        }
        // From here on, duplicate checks and nearest-label lookups consider only the target
        // cartogram's labels.
        labels = labels.Where(l => l.CartogramId == target.Id).ToList();
        ed.WriteMessage($"\nОтметки добавляются в картограмму «{target.Name}».");

        int added = 0;
        // AllowNone lets Enter return PromptStatus.None, which, like cancelling, ends the loop
        // below.
        var popts = new PromptPointOptions("\nУкажите точку отметки [Enter — завершить]: ")
        { AllowNone = true };
        while (true)
        {
            var pt = ed.GetPoint(popts);
            if (pt.Status != PromptStatus.OK)
                break;
            // GetPoint returns UCS coordinates; they are turned into world coordinates and Z is
            // dropped, because labels are matched in plan only.
            var p = pt.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            p = new Point3d(p.X, p.Y, 0);

            // The nearest existing label drives both the duplicate check and the axis passed to
            // the new label.
            var near = LabelService.Nearest(labels, p).Value;
            // A pick closer than 0.01 drawing units to an existing label is refused: for a label
            // at (10, 0), a pick at (10.005, 0) gives Sq = 0.000025, a distance of 0.005.
            if (Math.Sqrt(Sq(near.Node, p)) < 0.01)
            {
                ed.WriteMessage("\nВ этой точке уже есть отметка.");
                continue;
            }
            try
            {
                // AddLabel returns a message when the point is refused and null when the label was
                // inserted.
                string? outside = LabelService.AddLabel(doc, target, p, near.Axis);
                if (outside != null)
                {
                    ed.WriteMessage($"\nОтметка не вставлена: {outside}");
                    continue;
                }
                // The new label joins the local list so the next pick is checked against it too.
                labels.Add(new LabelService.ExistingLabel
                { CartogramId = target.Id, Node = p, Axis = near.Axis });
                added++;
            }
            catch (UserException ex)
            {
                ed.WriteMessage($"\n{ex.Message}");
                // A UserException ends the whole session, not just the current point.
                break;
            }
        }
        if (added > 0)
            ed.WriteMessage($"\nВставлено отметок: {added}. Они сохранятся при перестроении картограммы.");
    }

    /// <summary>Удалить выбранные отметки картограммы.</summary>
    [CommandMethod("OBBETO", "KG_LABEL_DEL", CommandFlags.Modal | CommandFlags.UsePickSet)]
    public void DeleteLabels()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        var ed = doc.Editor;
        if (!Licensed(ed))
            return;
        // The filter accepts only multileaders whose extended data names the OBBETO application
        // (DXF group 1001).
        var filter = new SelectionFilter(new[]
        {
            new TypedValue((int)DxfCode.Start, "MULTILEADER"),
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, DrawingStore.RegApp)
        });
        var pso = new PromptSelectionOptions
        {
            MessageForAdding = "\nВыберите отметки картограммы для удаления: "
        };
        // With UsePickSet, GetSelection can take objects that were selected before the command
        // started.
        var res = ed.GetSelection(pso, filter);
        if (res.Status != PromptStatus.OK)
            return;
        // Automatic and manually inserted labels come back as separate counts; a total of zero
        // means nothing in the selection was a cartogram label.
        var (autoDel, manualDel) = LabelService.DeleteLabels(doc, res.Value.GetObjectIds());
        if (autoDel + manualDel == 0)
        {
            ed.WriteMessage("\nОтметки картограммы не выбраны.");
            return;
        }
        ed.WriteMessage($"\nУдалено отметок: {autoDel + manualDel}"
                        + (manualDel > 0 ? $" (из них вставленных вручную: {manualDel})" : "")
                        + ".");
        // The restore hint is shown only when automatic labels were removed.
        if (autoDel > 0)
            ed.WriteMessage("\nУдалённые автоматические отметки не появятся при перестроении. "
                            + "Вернуть их: KG_LABEL_RESTORE.");
    }

    /// <summary>Вернуть удалённые автоматические отметки картограммы.</summary>
    [CommandMethod("OBBETO", "KG_LABEL_RESTORE", CommandFlags.Modal)]
    public void RestoreLabels()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        var ed = doc.Editor;
        if (!Licensed(ed))
            return;
        var all = DrawingStore.LoadAll(doc.Database);
        if (all.Count == 0)
        {
            ed.WriteMessage("\nВ чертеже нет картограмм.");
            return;
        }
        // With a single cartogram in the drawing no pick is needed.
        CartogramSettings? c = all.Count == 1
            ? all[0]
            : PickCartogram(doc, all, "\nВыберите любой объект картограммы: ");
        if (c == null)
            return;
        // ClearHidden runs before the rebuild and returns the count reported as restored; zero
        // skips the rebuild entirely.
        int n = LabelService.ClearHidden(doc, c);
        if (n == 0)
        {
            ed.WriteMessage($"\n«{c.Name}»: удалённых отметок нет.");
            return;
        }
        try
        {
            // The success message is written only after the rebuild completes without a
            // UserException.
            CartogramService.Build(doc, c);
            ed.WriteMessage($"\n«{c.Name}»: восстановлено отметок: {n}.");
        }
        catch (UserException ex)
        {
            ed.WriteMessage($"\n«{c.Name}»: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared licence gate: true when LicenseService reports CanUse, otherwise it prints DenyReason
    /// and returns false.
    /// </summary>
    private static bool Licensed(Editor ed)
    {
        var status = Licensing.LicenseService.Check();
        if (status.CanUse)
            return true;
        ed.WriteMessage("\n" + Licensing.LicenseService.DenyReason(status));
        return false;
    }

    /// Picks an entity and returns its cartogram, or null when cancelled.
    private static CartogramSettings? PickCartogram(Document doc, List<CartogramSettings> list, string prompt)
    {
        // Re-prompts until the picked entity carries the tag of a cartogram in list or the user
        // cancels; a non-matching entity only produces a message.
        var ed = doc.Editor;
        var opts = new PromptEntityOptions(prompt);
        while (true)
        {
            var res = ed.GetEntity(opts);
            if (res.Status != PromptStatus.OK)
                return null;
            string? id;
            // An open-close transaction serves the read-only tag lookup and is disposed without
            // commit.
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                id = DrawingStore.GetTag(tr.GetObject(res.ObjectId, OpenMode.ForRead));
            var c = list.FirstOrDefault(x => x.Id == id);
            if (c != null)
                return c;
            ed.WriteMessage("\nОбъект не принадлежит построенной картограмме.");
        }
    }

    /// <summary>
    /// Squared distance in the XY plane with Z ignored; callers take the square root when they need
    /// the distance itself.
    /// </summary>
    private static double Sq(Point3d a, Point3d b) =>
        (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    /// <summary>Показать информацию о картограммах в чертеже.</summary>
    [CommandMethod("OBBETO", "KG_LIST", CommandFlags.Modal)]
    public void List()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        var ed = doc.Editor;
        // KG_LIST only reads the drawing and runs without the licence check.
        var all = DrawingStore.LoadAll(doc.Database);
        ed.WriteMessage($"\nКартограмм в чертеже: {all.Count}");
        foreach (var c in all)
        {
            // LastResult is null for a cartogram never built; otherwise volumes, area and build
            // time are printed with ru-RU formatting, so a fill of 1234.56 shows as 1 234,6 м³.
            var r = c.LastResult;
            ed.WriteMessage(r == null
                ? $"\n  {c.Name}: не построена"
                : string.Format(CultureInfo.GetCultureInfo("ru-RU"),
                    "\n  {0}: насыпь {1:N1} м³, выемка {2:N1} м³, площадь {3:N0} м² ({4:g})",
                    c.Name, r.Fill, r.Cut, r.Area, r.BuiltAt));
        }
    }
}
