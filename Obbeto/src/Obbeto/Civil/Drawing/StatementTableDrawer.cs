using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil.Model;
using Obbeto.Core.Formatting;
using Obbeto.Core.Statement;

namespace Obbeto.Civil.Drawing;

/// <summary>
/// Ведомость объемов земляных масс таблицей в чертеже: те же строки и графы, что на листе
/// «Ведомость» выгрузки в Excel.
/// </summary>
internal static class StatementTableDrawer
{
    /// <summary>Widths of the name, fill, cut and note columns, in text heights.</summary>
    private static readonly double[] Widths = { 45, 11, 11, 12 };

    /// <summary>
    /// The table's top-left corner is <paramref name="topLeft"/>. Three heading rows (title,
    /// header, fill/cut captions) come before the statement rows.
    /// </summary>
    public static void Insert(DrawContext ctx, Point3d topLeft, List<StatementRow> rows, CartogramSettings s)
    {
        double th = s.VolumeHeightMm * s.MmToUnits;
        var fmt = new NumberFormat { Decimals = s.VolumeDecimals, DecimalSeparator = s.DecimalSeparator };
        var t = new Table();
        t.SetDatabaseDefaults(ctx.Db);
        t.TableStyle = ctx.Db.Tablestyle;
        t.SetSize(rows.Count + 3, Widths.Length);
        t.Position = topLeft;
        for (int c = 0; c < Widths.Length; c++) t.Columns[c].Width = Widths[c] * th;
        // Every row uses the data style, so the table style adds no title or header formatting.
        for (int r = 0; r < rows.Count + 3; r++)
        {
            t.Rows[r].Style = "_DATA";
            t.Rows[r].Height = th * 2.2;
        }

        void Put(int r, int c, string text, CellAlignment align = CellAlignment.MiddleCenter, double height = 0)
        {
            var target = t.Cells[r, c];
            target.TextString = DrawContext.MTextEscape(text ?? "");
            target.TextStyleId = ctx.TextStyleId;
            target.TextHeight = height > 0 ? height : th * 0.9;
            target.Alignment = align;
        }

        t.MergeCells(CellRange.Create(t, 0, 0, 0, 3));
        Put(0, 0, EarthworkStatement.Title + " — " + s.Name, CellAlignment.MiddleCenter, th * 1.2);
        t.MergeCells(CellRange.Create(t, 1, 0, 2, 0));
        t.MergeCells(CellRange.Create(t, 1, 1, 1, 2));
        t.MergeCells(CellRange.Create(t, 1, 3, 2, 3));
        Put(1, 0, "Наименование грунта");
        Put(1, 1, $"Количество, м³ ({s.Statement.TerritoryName})");
        Put(1, 3, "Примечание");
        Put(2, 1, "Насыпь (+)");
        Put(2, 2, "Выемка (−)");
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Values of a row that enters the item above stand in parentheses; an empty one is a dash.
            string Volume(double? v) => v == null ? "–"
                : row.InParentheses ? "(" + fmt.Format(v.Value, false) + ")" : fmt.Format(v.Value, false);
            Put(i + 3, 0, (row.Level > 0 ? "    " + row.Number + ") " : row.Number + " ") + row.Title, CellAlignment.MiddleLeft);
            Put(i + 3, 1, Volume(row.Fill));
            Put(i + 3, 2, Volume(row.Cut));
            Put(i + 3, 3, row.Note, CellAlignment.MiddleLeft);
        }
        ctx.Add(t, Layers.Table, "statement");
        // Rows whose text wraps grow to fit.
        t.GenerateLayout();
    }
}
