/*
 * Runs CartogramService and MergeService on surfaces whose volumes have a closed form. Area builds
 * a drawing with settings and a 25 m grid step, and Volume integrates the plane to give the
 * expected fill and cut. The tests build a cartogram, read its entities back by role and compare
 * them with the summary and the stored settings. Merge, split and undo keep snapshots per
 * cartogram, so the tests call them in order.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Drawing;
using Obbeto.Civil.Model;
using Obbeto.Civil.Services;
using Obbeto.Civil.Storage;
using Obbeto.Core.Calculation;
using Xunit;

namespace Obbeto.Tests;

/// <summary>
/// The existing ground is flat at z = 0 over 100 × 60, the proposed one the plane z = 0.02·(x − 30) over
/// 120 × top: over their overlap the cut is 0.02·30²/2 per metre of width and the fill 0.02·70²/2.
/// </summary>
[Collection(TestDrawing.Collection)]
public class ServiceTests
{
    /// <summary>
    /// The proposed plane is Slope·(x − Zero), which is cut for x &lt; 30 and fill for x &gt; 30.
    /// </summary>
    const double Slope = 0.02, Zero = 30;

    /// <summary>
    /// The top parameter sets the proposed surface's height, which is also the overlap's height.
    /// With 52 the top row of cells is only 2 m deep.
    /// </summary>
    static (TestDrawing D, CartogramSettings S) Area(double top = 50)
    {
        var d = new TestDrawing();
        var s = d.Settings(d.AddSurface("EG", 0, 0, 100, 60, (x, y) => 0), d.AddSurface("FG", 0, 0, 120, top, (x, y) => Slope * (x - Zero)));
        s.StepX = 25;
        return (d, s);
    }

    /// <summary>Volume of the plane over [x0, x1] × width: fill and cut.</summary>
    static (double Fill, double Cut) Volume(double x0, double x1, double width)
    {
        // F is the antiderivative of the plane's height. For example, Volume(0, 100, 50) gives
        // fill (F(100) − F(30))·50 = 49·50 = 2450 and cut (F(0) − F(30))·50 = 9·50 = 450.
        double F(double x) => Slope * (x - Zero) * (x - Zero) / 2;
        double fill = x1 > Zero ? F(x1) - F(System.Math.Max(x0, Zero)) : 0, cut = x0 < Zero ? F(x0) - F(System.Math.Min(x1, Zero)) : 0;
        return (fill * width, cut * width);
    }

    static List<string> Roles(TestDrawing d, CartogramSettings s) => d.Entities(s).Select(DrawingStore.GetRole).ToList();

    static void AssertSummary(ResultSummary r, double fill, double cut, double area, int precision = 6)
    {
        Assert.Equal(fill, r.Fill, precision);
        Assert.Equal(cut, r.Cut, precision);
        Assert.Equal(area, r.Area, precision);
    }

    [Fact]
    public void AreaCartogramOverTheOverlap()
    {
        var (d, s) = Area();
        s.LayerPrefix = "Т_";
        var r = CartogramService.Build(d.Doc, s);

        var (fill, cut) = Volume(0, 100, 50);
        AssertSummary(r, fill, cut, 5000);
        Assert.Equal(fill, r.ControlFill.Value, 6);
        // A 25 m step over 100 × 50 gives 4 × 2 cells. The stored StepY of 25 shows that the y
        // step follows StepX here.
        Assert.Equal(8, r.Cells);
        var layers = new Dictionary<string, string>
        {
            ["grid"] = Layers.Grid, ["boundary"] = Layers.Boundary, ["hatch_fill"] = Layers.FillHatch, ["hatch_cut"] = Layers.CutHatch,
            ["zero"] = Layers.ZeroLine, ["label"] = Layers.Labels, ["vol_fill"] = Layers.Volumes, ["vol_cut"] = Layers.Volumes,
            ["table"] = Layers.Table,
        };
        var entities = d.Entities(s);
        foreach (var role in layers.Keys)
            Assert.Contains(entities, e => DrawingStore.GetRole(e) == role);
        foreach (var e in entities)
        {
            Assert.Equal(s.Id, DrawingStore.GetTag(e));
            // Each role must sit on its layer with the "Т_" prefix applied.
            if (layers.TryGetValue(DrawingStore.GetRole(e), out var key)) Assert.Equal(Layers.Actual(key, "Т_"), e.Layer);
        }
        var zero = (Polyline)entities.Single(e => DrawingStore.GetRole(e) == "zero");
        // The zero line lies on x = 30, where the plane meets the ground.
        Assert.All(Enumerable.Range(0, zero.NumberOfVertices), i => Assert.Equal(Zero, zero.GetPoint2dAt(i).X, 6));
        // The grid has 5 × 3 nodes, and each node gets one label.
        Assert.Equal(15, entities.Count(e => DrawingStore.GetRole(e) == "label"));

        var stored = DrawingStore.LoadAll(d.Db).Single();
        Assert.Equal((s.Id, 25.0, "Т_"), (stored.Id, stored.StepY, stored.LayerPrefix));
        AssertSummary(stored.LastResult, fill, cut, 5000);
        Assert.Contains("Картограмма «Картограмма 1»: насыпь", d.Output);
    }

    [Fact]
    public void AreaCartogramWithinPolylinesAroundAHole()
    {
        var (d, s) = Area();
        s.Boundary = BoundaryMode.Polylines;
        s.Method = VolumeMethod.Exact;
        s.OuterBoundaries.Add(d.Ref(d.AddPolyline((10, 0), (90, 0), (90, 50), (10, 50))));
        s.Holes.Add(d.Ref(d.AddPolyline((55, 15), (70, 15), (70, 35), (55, 35))));
        var r = CartogramService.Build(d.Doc, s);

        // The outer polyline spans 80 × 50. The hole lies wholly in the fill zone, so only fill
        // loses Volume(55, 70, 20) = 9.75·20 = 195, giving 1800 − 195 fill, 200 cut and an area of
        // 4000 − 300.
        var (fill, cut) = Volume(10, 90, 50);
        var hole = Volume(55, 70, 20);
        AssertSummary(r, fill - hole.Fill, cut, 80 * 50 - 15 * 20);
        Assert.Equal(2, Roles(d, s).Count(role => role == "boundary"));
    }

    [Fact]
    public void AreaCartogramWithinACircle()
    {
        var d = new TestDrawing();
        var s = d.Settings(d.AddSurface("EG", 0, 0, 100, 100, (x, y) => 100), d.AddSurface("FG", 0, 0, 100, 100, (x, y) => 100 + 0.01 * (x - 50)));
        s.Boundary = BoundaryMode.Polylines;
        s.OuterBoundaries.Add(d.Ref(d.Add(new Circle(new Point3d(50, 50, 0), Vector3d.ZAxis, 30))));
        var r = CartogramService.Build(d.Doc, s);

        // π·30² m², and 0.01·(2/3)·30³ m³ of fill on one half and of cut on the other.
        AssertSummary(r, 180, 180, System.Math.PI * 900, 0);
    }

    [Fact]
    public void LinearCartogramAlongAnAlignment()
    {
        var (d, s) = Area();
        s.Type = CartogramType.Linear;
        // The axis runs along y = 25 for 100 m, and 10 m on each side gives a 20 m strip: 2000 m²,
        // 980 m³ of fill and 180 m³ of cut.
        s.Axis = d.Ref(d.AddAlignment("Ось 1", 1000, (0, 25), (100, 25)));
        (s.StationStep, s.WidthLeft, s.WidthRight, s.OffsetStep) = (20, 10, 10, 10);
        s.StationStart = 900;
        var r = CartogramService.Build(d.Doc, s);

        var (fill, cut) = Volume(0, 100, 20);
        AssertSummary(r, fill, cut, 2000);
        // Steps of 20 m along the axis and 10 m across it give 5 × 2 cells.
        Assert.Equal(10, r.Cells);
    }

    [Fact]
    public void GridOnlyShowsPiecesAndTheSmallOnes()
    {
        var (d, s) = Area(top: 52);
        var summary = CartogramService.BuildGridOnly(d.Doc, s);

        // Rows of 25, 25 and 2 m times 4 columns give 12 pieces. The 4 pieces in the 2 m row are
        // below the default minimum side.
        Assert.Equal((12, 0, 4), (summary.Pieces, summary.Merged, summary.Small));
        Assert.Equal(new[] { "boundary", "grid", "small" }, Roles(d, s).Distinct().OrderBy(x => x));
        Assert.Null(s.LastResult);
        Assert.True(CartogramService.IsGridBuilt(d.Db, s.Id));
        Assert.Contains("мелких кусочков не объединено 4", d.Output);
    }

    [Fact]
    public void MergeSmallJoinsEachSliverToItsNeighbourAndUndoTakesThemApart()
    {
        var (d, s) = Area(top: 52);
        CartogramService.BuildGridOnly(d.Doc, s);
        d.Answer("");
        // The empty answer accepts the merge prompt. The 4 slivers join their neighbours into 4
        // groups.
        Assert.Equal("Объединено мелких кусочков: 4", MergeService.MergeSmall(d.Doc, s));
        Assert.Equal(4, CartogramService.Groups(d.Doc, s).Groups.Count);
        Assert.DoesNotContain("small", Roles(d, s));

        Assert.Equal("Изменение отменено", MergeService.Undo(d.Doc, s));
        Assert.Equal(0, CartogramService.Groups(d.Doc, s).Groups.Count);
        Assert.Contains("small", Roles(d, s));

        d.Answer("Нет");
        // Declining leaves the slivers marked. With MinPieceSide = 1 none of them counts as small,
        // because each is 2 m deep.
        Assert.StartsWith("Мелкие кусочки не объединены — они выделены цветом", MergeService.MergeSmall(d.Doc, s));
        s.MinPieceSide = 1;
        Assert.Equal("Кусочков со стороной меньше 1 м нет", MergeService.MergeSmall(d.Doc, s));
    }

    [Fact]
    public void MergeSplitAndUndoRecalculateTheBuiltCartogram()
    {
        var (d, s) = Area();
        CartogramService.Build(d.Doc, s);
        var (fill, cut) = Volume(0, 100, 50);

        // The two points are the centres of the first two cells in the bottom row. Merging them
        // keeps the totals, and their two cells now give 2 volume labels instead of 3, so 10
        // labels become 9.
        d.Answer("12.5,12.5", "37.5,12.5", "");
        Assert.Equal("Квадраты объединены (2), картограмма пересчитана", MergeService.Merge(d.Doc, s));
        Assert.Equal(1, CartogramService.Groups(d.Doc, s).Groups.Count);
        AssertSummary(s.LastResult, fill, cut, 5000);
        Assert.Equal(9, Roles(d, s).Count(role => role.StartsWith("vol_")));

        // The first point hits an unmerged cell and is reported. The second splits the group, and
        // the undo after that restores the merge, leaving one more undo.
        d.Answer("62.5,12.5", "37.5,12.5");
        Assert.Equal("Объединение из 2 квадратов разъединено, картограмма пересчитана", MergeService.Split(d.Doc, s));
        Assert.Contains("Этот квадрат не объединён с другими.", d.Output);
        Assert.Equal("Изменение отменено (можно отменить ещё 1)", MergeService.Undo(d.Doc, s));
        Assert.Equal(1, CartogramService.Groups(d.Doc, s).Groups.Count);

        // A new grid step drops the groups and the snapshots taken on the old grid.
        s.StepX = 20;
        // Changing the step invalidates the groups, so undo can no longer bring them back and the
        // snapshots are cleared.
        Assert.Contains(CartogramService.Build(d.Doc, s).Warnings, w => w.StartsWith("Шаг, базовая точка или направление сетки изменились"));
        Assert.Equal("Сетка изменилась — прежние объединения восстановить нельзя", MergeService.Undo(d.Doc, s));
        Assert.Equal("Нечего отменять", MergeService.Undo(d.Doc, s));
        Assert.Equal("В сетке нет объединённых квадратов", MergeService.Split(d.Doc, s));
    }

    [Theory]
    [InlineData("Для объединения выберите хотя бы два квадрата", "12.5,12.5", "")]
    [InlineData("Для объединения выберите хотя бы два квадрата", "12.5,12.5", "37.5,12.5", "37.5,12.5", "")]
    [InlineData("Квадраты не объединены: они должны примыкать друг к другу сторонами", "12.5,12.5", "62.5,12.5", "")]
    [InlineData("Объединение отменено", "500,500")]
    public void MergeRefusesWhatItCannotJoin(string message, params string[] answers)
    {
        var (d, s) = Area();
        CartogramService.BuildGridOnly(d.Doc, s);
        d.Answer(answers);
        // Each refusal must leave nothing to undo. The duplicate pick of 37.5 leaves fewer than
        // two cells chosen, 12.5 and 62.5 share no side, and 500,500 lies outside the grid and
        // cancels the merge.
        Assert.Equal(message, MergeService.Merge(d.Doc, s));
        Assert.False(MergeService.CanUndo(s.Id));
    }

    [Fact]
    public void ClearToGridEraseGraphicsAndDelete()
    {
        var (d, s) = Area();
        CartogramService.Build(d.Doc, s);

        // Passing false keeps only the grid and boundary, and clears the stored result.
        CartogramService.BuildGridOnly(d.Doc, s, false);                  // «очистить до сетки»
        Assert.Equal(new[] { "boundary", "grid" }, Roles(d, s).Distinct().OrderBy(x => x));
        Assert.Null(DrawingStore.LoadAll(d.Db).Single().LastResult);

        var built = d.Entities(s);
        // Passing false erases the graphics but keeps the stored settings. True also removes the
        // record, which leaves the storage dictionary empty.
        CartogramService.Delete(d.Doc, s, false);                         // «удалить графику»
        Assert.All(built, e => Assert.True(e.IsErased));
        Assert.False(CartogramService.IsGridBuilt(d.Db, s.Id));
        Assert.Equal(s.Id, DrawingStore.LoadAll(d.Db).Single().Id);

        CartogramService.Delete(d.Doc, s, true);                          // «удалить картограмму»
        Assert.Empty(DrawingStore.LoadAll(d.Db));
        using (var tr = d.Db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(d.Db.NamedObjectsDictionaryId, OpenMode.ForRead);
            Assert.Equal(0, ((DBDictionary)tr.GetObject(nod.GetAt(DrawingStore.DictName), OpenMode.ForRead)).Count);
        }
    }

    [Fact]
    public void EraseEntitiesLeavesObjectsOfOthersAlone()
    {
        var (d, s) = Area();
        CartogramService.BuildGridOnly(d.Doc, s);
        var foreign = d.AddPolyline((0, 0), (1, 0), (1, 1));
        using (var tr = d.Db.TransactionManager.StartTransaction())
        {
            var handles = DrawingStore.LoadEntityHandles(d.Db, tr, s.Id);
            int own = handles.Count;
            // A foreign handle is added to the saved list. EraseEntities counts and erases only
            // the cartogram's own entities, and a second call finds none left.
            DrawingStore.SaveEntityHandles(d.Db, tr, s.Id, handles.Append(foreign.Handle.ToString()));
            Assert.Equal(own, CartogramService.EraseEntities(d.Db, tr, s.Id));
            Assert.Equal(0, CartogramService.EraseEntities(d.Db, tr, s.Id));
            tr.Commit();
        }
        Assert.False(foreign.IsErased);
    }

    [Theory]
    [InlineData("same", "Существующая и проектная поверхности совпадают.")]
    [InlineData("none", "Не выбрана проектную (красную) поверхность.")]
    [InlineData("erased", "Объект «FG» не найден в чертеже. Выберите проектную (красную) поверхность заново.")]
    [InlineData("apart", "Область картограммы пуста: поверхности не перекрываются или граница вне поверхностей.")]
    [InlineData("off", "Все внешние границы выключены — включите хотя бы одну в разделе «Границы».")]
    [InlineData("step", "Шаг сетки должен быть больше нуля.")]
    [InlineData("stations", "Пустой диапазон пикетов.")]
    [InlineData("strip", "Полоса вдоль оси не пересекает поверхности.")]
    public void BuildNamesWhatIsWrong(string mistake, string message)
    {
        var (d, s) = Area();
        switch (mistake)
        {
            case "same": s.ProposedSurface = s.ExistingSurface; break;
            case "none": s.ProposedSurface = null; break;
            case "erased":
                using (var tr = d.Db.TransactionManager.StartTransaction())
                {
                    tr.GetObject(CivilData.Resolve(d.Db, s.ProposedSurface.Handle), OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
                break;
            // This surface is 500 m away, so the two surfaces do not overlap.
            case "apart": s.ProposedSurface = d.Ref(d.AddSurface("Далеко", 500, 500, 600, 600, (x, y) => 1)); break;
            case "off":
                s.Boundary = BoundaryMode.Polylines;
                s.OuterBoundaries.Add(d.Ref(d.AddPolyline((10, 0), (90, 0), (90, 50))));
                s.OuterBoundaries[0].Enabled = false;
                break;
            case "step": s.StepX = 0; break;
            default:
                s.Type = CartogramType.Linear;
                // For "stations" the axis starts at station 0 and is 100 m long, so stations 200
                // to 300 lie beyond it. For "strip" the axis at y = 300 runs outside both
                // surfaces.
                s.Axis = d.Ref(mistake == "stations" ? d.AddAlignment("Ось", 0, (0, 25), (100, 25)) : d.AddAlignment("Ось", 0, (0, 300), (100, 300)));
                (s.StationStart, s.StationEnd) = mistake == "stations" ? (200, 300) : ((double?)null, (double?)null);
                break;
        }
        Assert.Equal(message, Assert.Throws<UserException>(() => CartogramService.Build(d.Doc, s)).Message);
    }
}
