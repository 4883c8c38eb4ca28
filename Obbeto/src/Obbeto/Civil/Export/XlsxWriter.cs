/*
 * Builds an .xlsx workbook in memory. AddSheet returns a Sheet, whose chained calls collect column
 * widths, rows of (value, style) cells and merge ranges. Save turns each sheet into worksheet XML,
 * adds the fixed package parts and zips everything into the file. A sheet's position in insertion
 * order fixes its part name, its sheetId and its relationship id. Nothing is written before Save,
 * and because worksheet XML is rebuilt on each call, Save can run again after more rows are added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace Obbeto.Civil.Export;

/// <summary>
/// Книга Excel (.xlsx, Office Open XML), записанная вручную: листы, ширины столбцов, четыре стиля
/// ячеек и объединения. Строки пишутся как inline-строки, числа — в инвариантной культуре.
/// </summary>
public sealed class XlsxWriter
{
    /// <summary>The order matches the cellXfs of styles.xml: the value is the style index.</summary>
    public enum Style { Normal, Bold, Header, Decimal }

    /// <summary>
    /// This SpreadsheetML namespace is the default xmlns of workbook.xml, styles.xml and every
    /// worksheet.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// This relationships namespace is bound to the r: prefix in workbook.xml and serves as the
    /// base of each relationship Type URI.
    /// </summary>
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// The XML declaration is prepended to every package part.
    /// </summary>
    private const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";

    /// <summary>
    /// Sheets are kept in the order they are added: the sheet at index i becomes sheet{i+1}.xml
    /// with rId{i+1}.
    /// </summary>
    private readonly List<Sheet> _sheets = new();

    /// <summary>Значение со своим стилем: пишется этим стилем вместо стиля строки.</summary>
    public static (object Value, Style Style) Cell(object value, Style style) => (value, style);

    /// <summary>
    /// The name is stored as given and is only XML-escaped when Save writes workbook.xml.
    /// </summary>
    public Sheet AddSheet(string name)
    {
        var sheet = new Sheet(name);
        _sheets.Add(sheet);
        return sheet;
    }

    public sealed class Sheet
    {
        internal string Name { get; }
        /// <summary>
        /// Widths are kept in column order; the width at index i becomes a col element with min and
        /// max both set to i+1.
        /// </summary>
        private readonly List<double> _widths = new();
        /// <summary>
        /// Each cell carries its own style, resolved when the row is added, so later style changes
        /// never touch existing rows.
        /// </summary>
        private readonly List<List<(object Value, Style Style)>> _rows = new();
        private readonly List<string> _merges = new();

        internal Sheet(string name) => Name = name;

        /// <summary>Ширины столбцов слева направо, в символах.</summary>
        public Sheet Columns(params double[] widths) { _widths.AddRange(widths); return this; }

        /// <summary>
        /// Cells that are not Cell tuples get the Normal style, index 0.
        /// </summary>
        public Sheet Row(params object[] values) => StyledRow(Style.Normal, values);

        /// <summary>Строка, все ячейки которой (и пустые) получают стиль, кроме ячеек <see cref="Cell"/>.</summary>
        public Sheet StyledRow(Style style, params object[] values)
        {
            // A value built with Cell is a boxed ValueTuple<object, Style>, so it keeps its own
            // style. Any other value, null included, is paired with the row style. Example:
            // StyledRow(Bold, "a", Cell(1.5, Decimal)) stores ("a", Bold) and (1.5, Decimal).
            _rows.Add(values.Select(v => v is ValueTuple<object, Style> c ? c : (v, style)).ToList());
            return this;
        }

        /// <summary>Объединить диапазон, например «A1:D1».</summary>
        public Sheet Merge(string range) { _merges.Add(range); return this; }

        internal string Xml()
        {
            // The child elements are written as cols, then sheetData, then mergeCells, which is
            // the sequence the worksheet schema requires.
            var x = new StringBuilder(Head + "<worksheet xmlns=\"" + Main + "\">");
            if (_widths.Count > 0)
            {
                x.Append("<cols>");
                // customWidth="1" tells Excel to use the given width instead of its default width.
                for (int i = 0; i < _widths.Count; i++)
                    x.Append($"<col min=\"{i + 1}\" max=\"{i + 1}\" width=\"{Num(_widths[i])}\" customWidth=\"1\"/>");
                x.Append("</cols>");
            }
            x.Append("<sheetData>");
            for (int r = 0; r < _rows.Count; r++)
            {
                // Row numbers are 1-based, so list index 0 becomes row 1.
                x.Append($"<row r=\"{r + 1}\">");
                for (int c = 0; c < _rows[r].Count; c++)
                    x.Append(CellXml(ColumnName(c) + (r + 1), _rows[r][c].Value, (int)_rows[r][c].Style));
                x.Append("</row>");
            }
            x.Append("</sheetData>");
            // The count attribute matches the number of mergeCell elements because both come from
            // _merges.
            if (_merges.Count > 0)
                x.Append($"<mergeCells count=\"{_merges.Count}\">")
                    .Append(string.Concat(_merges.Select(m => $"<mergeCell ref=\"{m}\"/>")))
                    .Append("</mergeCells>");
            return x.Append("</worksheet>").ToString();
        }

        private static string CellXml(string at, object value, int style)
        {
            switch (value)
            {
                // A null value still writes an empty cell carrying its style, so fills and borders
                // show on blank cells.
                case null:
                    return $"<c r=\"{at}\" s=\"{style}\"/>";
                // Excel has no NaN or infinity; such a value goes as text.
                case double d when double.IsNaN(d) || double.IsInfinity(d):
                    // The text goes through the default branch below. For example, NaN is written
                    // as the string "NaN".
                    return CellXml(at, d.ToString(CultureInfo.InvariantCulture), style);
                case double or float or decimal or int or long or short or byte or uint or ulong or ushort or sbyte:
                    // Every numeric type is converted to double first, so a long or decimal with
                    // more significant digits than a double holds is rounded in the file.
                    return $"<c r=\"{at}\" s=\"{style}\"><v>{Num(Convert.ToDouble(value, CultureInfo.InvariantCulture))}</v></c>";
                default:
                    // Every other value, strings and bools included, becomes an inline string. The
                    // value is first converted with the invariant culture. SecurityElement.Escape
                    // then replaces <, >, &, " and ', and xml:space="preserve" keeps leading and
                    // trailing spaces.
                    return $"<c r=\"{at}\" s=\"{style}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">"
                        + SecurityElement.Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) + "</t></is></c>";
            }
        }

        /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
        private static string ColumnName(int index) =>
            (index >= 26 ? ColumnName(index / 26 - 1) : "") + (char)('A' + index % 26);
    }

    /// <summary>
    /// The "R" format writes text that parses back to the same double, with a dot as the decimal
    /// separator; for example, 0.1 becomes "0.1".
    /// </summary>
    private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    public void Save(string path)
    {
        // One content-type override is written per worksheet part, and its numbering must match
        // the part names added after the fixed parts.
        string overrides = string.Concat(_sheets.Select((_, i) =>
            $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"));
        // sheetId and r:id both use the 1-based sheet position. Each r:id must match an Id in
        // workbook.xml.rels.
        string sheets = string.Concat(_sheets.Select((s, i) =>
            $"<sheet name=\"{SecurityElement.Escape(s.Name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>"));
        string sheetRels = string.Concat(_sheets.Select((_, i) =>
            $"<Relationship Id=\"rId{i + 1}\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"));
        // These are thin borders on all four sides, with an empty diagonal; they are used by
        // border index 1 of the header style.
        const string border = "<left style=\"thin\"/><right style=\"thin\"/><top style=\"thin\"/><bottom style=\"thin\"/><diagonal/>";

        // The fixed parts are content types, the root relationship to the workbook, the workbook's
        // sheet list, the workbook relationships and the styles. In the workbook relationships,
        // styles take rId{count+1}, the first id after the sheets, so the ids never collide. The
        // grey fill sits at index 2 because the first two fills are Excel's reserved none and
        // gray125 entries.
        var parts = new List<(string Name, string Xml)>
        {
            ("[Content_Types].xml", Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                + overrides + "</Types>"),
            ("_rels/.rels", Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + $"<Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
            ("xl/workbook.xml", Head + $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets>{sheets}</sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + sheetRels + $"<Relationship Id=\"rId{_sheets.Count + 1}\" Type=\"{Rel}/styles\" Target=\"styles.xml\"/></Relationships>"),
            // Styles by index: 0 normal, 1 bold, 2 header (bold, grey fill, thin borders, centred,
            // wrapped), 3 decimal (built-in format 2, "0.00").
            ("xl/styles.xml", Head + $"<styleSheet xmlns=\"{Main}\">"
                + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"3\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
                + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFD9D9D9\"/><bgColor indexed=\"64\"/></patternFill></fill></fills>"
                + $"<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border><border>{border}</border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"4\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\">"
                + "<alignment horizontal=\"center\" vertical=\"center\" wrapText=\"1\"/></xf>"
                + "<xf numFmtId=\"2\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/></cellXfs>"
                + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>"),
        };
        // Worksheet XML is generated here, so rows added after an earlier Save are included in the
        // next one.
        parts.AddRange(_sheets.Select((s, i) => ($"xl/worksheets/sheet{i + 1}.xml", s.Xml())));

        // File.Create overwrites any existing file. Entries are written in list order, each as
        // UTF-8 without a byte-order mark. Disposing the archive writes the zip's central
        // directory.
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (var (name, xml) in parts)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                    w.Write(xml);
    }
}
