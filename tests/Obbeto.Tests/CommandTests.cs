/*
 * Drives the plugin's typed commands through a test drawing. Answers to prompts are queued with
 * Answer before Run, and each Run returns the command-line output as one string, so the assertions
 * match exact text. Built draws a cartogram through CartogramService, and Handle and Count find
 * its entities by the role stored on each entity. Later commands act on the entities that earlier
 * commands created, so the order of calls inside each test matters.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Licensing;
using Obbeto.Civil.Model;
using Obbeto.Civil.Services;
using Obbeto.Civil.Storage;
using Xunit;

namespace Obbeto.Tests;

/// <summary>The commands as typed in the active drawing, over the ground of <see cref="ServiceTests"/>.</summary>
[Collection(TestDrawing.Collection)]
public class CommandTests
{
    /// <summary>
    /// Builds a named cartogram and returns its settings. The test drawing keeps the cartogram, so
    /// later commands in the same test can find it.
    /// </summary>
    static CartogramSettings Built(TestDrawing d, string name, double x0 = 0)
    {
        // The existing surface is flat over 100 × 60 and the proposed one is a plane that crosses
        // zero at x0 + 30 over 120 × 50, so they overlap on 100 × 50. Passing x0 = 200 for a
        // second cartogram puts it well clear of the first one.
        var s = d.Settings(d.AddSurface("EG " + name, x0, 0, x0 + 100, 60, (x, y) => 0),
            d.AddSurface("FG " + name, x0, 0, x0 + 120, 50, (x, y) => 0.02 * (x - x0 - 30)), name);
        // With a 25 m step the 100 × 50 overlap splits into 4 × 2 cells and 5 × 3 = 15 grid nodes.
        s.StepX = 25;
        CartogramService.Build(d.Doc, s);
        return s;
    }

    /// <summary>
    /// Returns the handle text of the first entity with the given role, in the form a selection
    /// prompt accepts as an answer.
    /// </summary>
    static string Handle(TestDrawing d, CartogramSettings s, string role) =>
        d.Entities(s).First(e => DrawingStore.GetRole(e) == role).Handle.ToString();

    static int Count(TestDrawing d, CartogramSettings s, string role) =>
        d.Entities(s).Count(e => DrawingStore.GetRole(e) == role);

    [Theory]
    [InlineData("KG_REBUILD")]
    [InlineData("KG_LABEL_ADD")]
    [InlineData("KG_LABEL_DEL")]
    [InlineData("KG_LABEL_RESTORE")]
    public void GuardedCommandsRefuseWithoutALicence(string command)
    {
        // Without a licence, every guarded command must print only the deny reason and draw
        // nothing.
        var d = new TestDrawing(licensed: false);
        var status = LicenseService.Check();
        Assert.False(status.CanUse);
        Assert.Equal("\n" + LicenseService.DenyReason(status), d.Run(command));
        // KG_LIST still runs unlicensed, and its zero count shows that no refused command created
        // a cartogram.
        Assert.Equal("\nКартограмм в чертеже: 0", d.Run("KG_LIST"));
    }

    [Fact]
    public void RebuildRedrawsEachCartogramAndReportsTheOneThatFails()
    {
        var d = new TestDrawing();
        Assert.Equal("\nВ чертеже нет картограмм.", d.Run("KG_REBUILD"));
        var a = Built(d, "А");
        var b = Built(d, "Б", 200);
        var old = d.Entities(a);
        using (var tr = d.Db.TransactionManager.StartTransaction())
        {
            // Erasing Б's proposed surface makes Б fail on rebuild while А still rebuilds, which
            // gives the "1 of 2" total.
            tr.GetObject(CivilData.Resolve(d.Db, b.ProposedSurface.Handle), OpenMode.ForWrite).Erase();
            tr.Commit();
        }

        var output = d.Run("KG_REBUILD");
        Assert.Contains("\n«Б»: Объект «FG Б» не найден в чертеже. Выберите проектную (красную) поверхность заново.", output);
        Assert.EndsWith("\nПерестроено картограмм: 1 из 2.", output);
        // Rebuilding replaces А's graphics: the old entities are erased and the same number of new
        // ones is drawn.
        Assert.All(old, e => Assert.True(e.IsErased));
        Assert.Equal(old.Count, d.Entities(a).Count);
    }

    [Fact]
    public void ListShowsEachCartogramWithItsTotals()
    {
        var d = new TestDrawing();
        Built(d, "А");
        // Б is only saved and never built, so the list shows it with no totals.
        var b = d.Settings(d.AddSurface("EG", 0, 0, 1, 1, (x, y) => 0), d.AddSurface("FG", 0, 0, 1, 1, (x, y) => 0), "Б");
        CartogramService.Save(d.Doc, b);

        var lines = d.Run("KG_LIST").Split('\n');
        Assert.Equal("Картограмм в чертеже: 2", lines[1]);
        // The fill is 0.01·70²·50 = 2450 and the cut is 0.01·30²·50 = 450, over 5000 m². The text
        // is matched in two parts around the thousands separator.
        Assert.StartsWith("  А: насыпь 2", lines[2]);
        Assert.Contains("450,0 м³, выемка 450,0 м³, площадь 5", lines[2]);
        Assert.Equal("  Б: не построена", lines[3]);
    }

    [Fact]
    public void LabelAddPutsUserLabelsIntoThePickedCartogram()
    {
        var d = new TestDrawing();
        var a = Built(d, "А");
        var b = Built(d, "Б", 200);
        var foreign = d.AddPolyline((0, 0), (1, 0), (1, 1));

        // The answers run in order. First a polyline that belongs to no cartogram is refused. Next
        // Б's grid picks Б. Then (260, 20) is inserted, the same point again is refused as a
        // duplicate, (60, 20) lies only under А so it is outside Б's surfaces, and the empty
        // answer ends the command.
        d.Answer(foreign.Handle.ToString(), Handle(d, b, "grid"), "260,20", "260,20", "60,20", "");
        var output = d.Run("KG_LABEL_ADD");
        Assert.Contains("\nОбъект не принадлежит построенной картограмме.", output);
        Assert.Contains("\nОтметки добавляются в картограмму «Б».", output);
        Assert.Contains("\nВ этой точке уже есть отметка.", output);
        Assert.Contains("\nОтметка не вставлена: точка вне поверхностей картограммы.", output);
        Assert.EndsWith("\nВставлено отметок: 1. Они сохранятся при перестроении картограммы.", output);
        Assert.Equal((0, 1), (Count(d, a, "label_user"), Count(d, b, "label_user")));

        // A rebuild keeps the user label at the node where it was placed.
        d.Run("KG_REBUILD");
        var user = d.Entities(b).Single(e => DrawingStore.GetRole(e) == "label_user");
        Assert.True(DrawingStore.TryGetLabel(user, out var node, out _, out _));
        Assert.Equal(new Point3d(260, 20, 0), node);
    }

    [Fact]
    public void LabelDeleteHidesAutomaticLabelsUntilRestore()
    {
        var d = new TestDrawing();
        var s = Built(d, "А");
        d.Answer("60,20", "");
        d.Run("KG_LABEL_ADD");
        int auto = Count(d, s, "label");

        // A volume label is not a node label, so picking it alone selects nothing.
        d.Answer(Handle(d, s, "vol_fill"));
        Assert.EndsWith("\nОтметки картограммы не выбраны.", d.Run("KG_LABEL_DEL"));

        // Of the three picks, only the automatic label and the user label count; the volume label
        // is ignored.
        d.Answer(Handle(d, s, "label") + " " + Handle(d, s, "label_user") + " " + Handle(d, s, "vol_cut"));
        var output = d.Run("KG_LABEL_DEL");
        Assert.Contains("\nУдалено отметок: 2 (из них вставленных вручную: 1).", output);
        Assert.EndsWith("\nУдалённые автоматические отметки не появятся при перестроении. Вернуть их: KG_LABEL_RESTORE.", output);
        // After a rebuild, the deleted automatic label stays hidden and the deleted user label
        // stays gone.
        d.Run("KG_REBUILD");
        Assert.Equal((auto - 1, 0), (Count(d, s, "label"), Count(d, s, "label_user")));

        Assert.EndsWith("\n«А»: восстановлено отметок: 1.", d.Run("KG_LABEL_RESTORE"));
        Assert.Equal(auto, Count(d, s, "label"));
        // A second restore finds nothing left to bring back.
        Assert.Equal("\n«А»: удалённых отметок нет.", d.Run("KG_LABEL_RESTORE"));
    }
}
