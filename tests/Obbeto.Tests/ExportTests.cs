/*
 * Checks the Excel export and the statement table drawn in the drawing against the rows that
 * EarthworkStatement builds from the same settings. Read opens the written workbook as a zip
 * package and maps each sheet name to rows of cell texts. Each test gets a fresh drawing, an
 * existing surface at z = 100 and a proposed plane at 99.5 + x/40, and Dispose closes the document
 * and deletes the temporary file. Export and the table need a prior Build, since both read the
 * result it stores on the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Model;
using Obbeto.Civil.Services;
using Obbeto.Civil.Storage;
using Obbeto.Core.Statement;
using Xunit;
using Doc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Obbeto.Tests;

[Collection(TestDrawing.Collection)]
public sealed class ExportTests : IDisposable
{
    static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    readonly string _path = Path.Combine(Path.GetTempPath(), "obbeto-" + Guid.NewGuid().ToString("N") + ".xlsx");
    readonly TestDrawing _d = new TestDrawing();
    readonly Doc _doc;
    readonly CartogramSettings _s;

    public ExportTests()
    {
        // Two planes over a 40 × 40 square: the proposed one rises across x, so the west is cut, the east filled.
        _doc = _d.Doc;
        // The plane crosses the ground at x = 20. The angle brackets in the name must come back
        // unchanged in the sheet title and in the table title.
        _s = _d.Settings(_d.AddSurface("EG", 0, 0, 40, 40, (x, y) => 100), _d.AddSurface("FG", 0, 0, 40, 40, (x, y) => 99.5 + x / 40), "Участок <1>");
        // This value shows up later as "12" in the statement row for displaced soil and as "(12)"
        // in its roads item.
        _s.Statement.DisplacedRoads = 12;
    }

    public void Dispose()
    {
        // The document is discarded without saving, so no test leaves a drawing behind.
        // File.Delete does nothing if no file was written.
        _doc.CloseAndDiscard();
        File.Delete(_path);
    }

    /// <summary>Sheets of the written book by name: rows of cell texts (a number as written, a blank as null).</summary>
    Dictionary<string, List<string[]>> Read()
    {
        using (var zip = ZipFile.OpenRead(_path))
        {
            // The relationship file maps each r:id to a worksheet part. The "xl/" prefix is added
            // because its targets are written relative to the xl folder.
            XDocument Part(string name) => XDocument.Load(zip.GetEntry(name).Open());
            var targets = Part("xl/_rels/workbook.xml.rels").Root.Elements()
                .ToDictionary(r => (string)r.Attribute("Id"), r => "xl/" + (string)r.Attribute("Target"));
            return Part("xl/workbook.xml").Descendants(Main + "sheet").ToDictionary(
                sheet => (string)sheet.Attribute("name"),
                sheet => Part(targets[(string)sheet.Attribute(Rel + "id")]).Descendants(Main + "row")
                    .Select(row => row.Elements(Main + "c").Select(c => c.Element(Main + "v")?.Value
                        ?? c.Descendants(Main + "t").FirstOrDefault()?.Value).ToArray()).ToList());
        }
    }

    /// <summary>
    /// Formats numbers with "R" in the invariant culture so they compare exactly with the written
    /// values, and turns a missing amount into the en dash the statement uses.
    /// </summary>
    static string Text(double? v) => v?.ToString("R", CultureInfo.InvariantCulture) ?? "–";

    [Fact]
    public void ExportAfterBuildWritesStatementTotalsAndDetail()
    {
        var summary = CartogramService.Build(_doc, _s);
        CartogramService.ExportExcel(_s, _path);

        var book = Read();
        Assert.Equal(new[] { "Ведомость", "Итоги", "Квадраты", "Узлы" }, book.Keys);
        var rows = EarthworkStatement.Build(CartogramService.StatementInput(_s));
        Assert.Equal("Ведомость объемов земляных масс — Участок <1>", book["Ведомость"][0][0]);
        // Three rows lead the sheet (the title and two header rows), so the statement rows start
        // at the fourth. Items with Level > 0 are indented with four spaces and written as "n) ".
        Assert.Equal(rows.Select(r => new[] { (r.Level > 0 ? "    " + r.Number + ") " : r.Number + " ") + r.Title, Text(r.Fill), Text(r.Cut), r.Note }),
            book["Ведомость"].Skip(3));
        var totals = book["Итоги"].ToDictionary(r => r[0], r => r[1]);
        Assert.Equal("Метод квадратов", totals["Метод расчёта"]);
        Assert.Equal(Text(summary.Fill), totals["Насыпь, м³"]);
        Assert.Equal(Text(summary.Cut), totals["Выемка, м³"]);
        Assert.Equal(Text(summary.Area), totals["Площадь, м²"]);
        Assert.True(summary.Fill > 0 && summary.Cut > 0);
        // The squares sheet has one header row plus one row per cell.
        Assert.Equal(summary.Cells + 1, book["Квадраты"].Count);

        // The same saved result in a later session (settings read back from the drawing): no detail sheets.
        var reopened = new CartogramSettings { Name = _s.Name, LastResult = _s.LastResult };
        CartogramService.ExportExcel(reopened, _path);
        // Only the summary sheets can be written from the stored result alone.
        Assert.Equal(new[] { "Ведомость", "Итоги" }, Read().Keys);
    }

    [Fact]
    public void StatementTableJoinsTheCartogramAndGoesWithTheNextBuild()
    {
        CartogramService.Build(_doc, _s);
        var db = _doc.Database;
        // Reads the handle list saved for this cartogram, in stored order.
        List<string> Handles()
        {
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                return DrawingStore.LoadEntityHandles(db, tr, _s.Id);
        }
        var drawn = Handles();
        var topLeft = new Point3d(100, 200, 0);
        CartogramService.InsertStatementTable(_doc, _s, topLeft);

        var added = Handles();
        // The table handle is appended after the handles that the build drew, which is why the
        // single extra handle is the table.
        Assert.Equal(drawn, added.Take(drawn.Count));
        Table table;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            table = (Table)tr.GetObject(CivilData.Resolve(db, added.Skip(drawn.Count).Single()), OpenMode.ForRead);
            var rows = EarthworkStatement.Build(CartogramService.StatementInput(_s));
            Assert.Equal(topLeft, table.Position);
            Assert.Equal("КГ_Таблица", ((LayerTableRecord)tr.GetObject(table.LayerId, OpenMode.ForRead)).Name);
            // The table has one title row and two header rows before the statement rows.
            Assert.Equal(rows.Count + 3, table.Rows.Count);
            Assert.Equal(4, table.Columns.Count);
            Assert.Equal("Ведомость объемов земляных масс — Участок <1>", table.Cells[0, 0].TextString);
            Assert.Equal("Количество, м³ (Территория)", table.Cells[1, 1].TextString);
            for (int i = 0; i < rows.Count; i++)
                Assert.Equal((rows[i].Level > 0 ? "    " + rows[i].Number + ") " : rows[i].Number + " ") + rows[i].Title,
                    table.Cells[i + 3, 0].TextString);
            // Row 2 sums the displaced soil; its item «б» (roads) stands in parentheses.
            int roads = rows.FindIndex(r => r.Number == "б");
            Assert.Equal(new[] { "–", "12" }, new[] { table.Cells[4, 1].TextString, table.Cells[4, 2].TextString });
            Assert.Equal("(12)", table.Cells[roads + 3, 2].TextString);
            tr.Commit();
        }

        // A rebuild erases everything in the handle list, the added table included.
        CartogramService.Build(_doc, _s);
        Assert.True(table.IsErased);
    }

    [Fact]
    public void ExportAndTableRefuseBeforeBuild()
    {
        Assert.Equal("Сначала постройте картограмму.",
            Assert.Throws<UserException>(() => CartogramService.ExportExcel(_s, _path)).Message);
        Assert.Equal("Сначала постройте картограмму.",
            Assert.Throws<UserException>(() => CartogramService.InsertStatementTable(_doc, _s, Point3d.Origin)).Message);
        // The refusal happens before any file is created.
        Assert.False(File.Exists(_path));
    }
}
