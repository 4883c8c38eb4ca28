/*
 * Holds the shared state for drawing one cartogram into a database inside the caller's
 * transaction. That state is the model space opened for write, layer ids by layer key, one text
 * style and the zero-work linetype, and the constructor resolves all of it before any drawing
 * call. Each helper turns local Vec2 points into drawing points by adding Origin, then passes the
 * new entity through Add. Add sets the layer, appends the entity, tags it with the settings id and
 * role, and records its handle. Label helpers build multileaders around MText, size them with a
 * cached width measurement, and reapply offsets the user has moved.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil.Model;
using Obbeto.Civil.Storage;
using Obbeto.Core.Geometry;

namespace Obbeto.Civil.Drawing;

/// <summary>Общий контекст построения чертежа: пространство модели, слои, стили, привязка объекта.</summary>
internal sealed class DrawContext
{
    public const string TextStyleName = "КГ_Текст";
    /// <summary>
    /// Default zero-work linetype, used when the settings give no name and as the first fallback
    /// when the requested linetype cannot be loaded.
    /// </summary>
    public const string ZeroLinetype = "DASHED";

    public Database Db { get; }
    public Transaction Tr { get; }
    public BlockTableRecord Space { get; }
    public Vec2 Origin { get; }
    public CartogramSettings S { get; }
    public ObjectId TextStyleId { get; private set; }
    public ObjectId ZeroLinetypeId { get; private set; }
    /// <summary>
    /// Handles of every entity passed through Add, as strings, in creation order.
    /// </summary>
    public List<string> Handles { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Смещения подписей узлов, перенесенных пользователем.</summary>
    public Dictionary<(long, long), Vector3d> MovedLabels { get; set; }
    /// <summary>Смещения подписей объемов, перенесенных пользователем.</summary>
    public Dictionary<(long, long), Vector3d> MovedVolumes { get; set; }

    /// <summary>
    /// Tr is used by every later drawing call, so it must stay open while this context is in use.
    /// The constructor ensures the registered application, layers, text style and linetype up
    /// front, because Add, Text and the label helpers only look them up.
    /// </summary>
    public DrawContext(Database db, Transaction tr, Vec2 origin, CartogramSettings s)
    {
        Db = db; Tr = tr; Origin = origin; S = s;
        Space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        DrawingStore.EnsureRegApp(db, tr);
        EnsureLayers();
        EnsureTextStyle();
        EnsureLinetype();
    }

    /// <summary>
    /// A null setting gives ByLayer. A positive ColorIndex gives that ACI color. Zero or a negative
    /// index falls through to the R, G, B values.
    /// </summary>
    public static Color ToColor(Model.IColorSetting c)
    {
        if (c == null) return Color.FromColorIndex(ColorMethod.ByLayer, 256);
        return c.ColorIndex > 0 ? Color.FromColorIndex(ColorMethod.ByAci, c.ColorIndex) : Color.FromRgb(c.R, c.G, c.B);
    }

    /// <summary>
    /// Both conversions only translate by Origin and never rotate; P also puts Z at 0.
    /// </summary>
    public Point3d P(Vec2 local) => new Point3d(local.X + Origin.X, local.Y + Origin.Y, 0);
    public Point2d P2(Vec2 local) => new Point2d(local.X + Origin.X, local.Y + Origin.Y);

    /// <summary>
    /// Keyed by the layer key from Layers, not by the actual layer name, and filled by
    /// EnsureLayers. Add throws for any key that is not listed in Layers.All.
    /// </summary>
    private readonly Dictionary<string, ObjectId> _layers = new();

    /// <summary>
    /// SetDatabaseDefaults runs before the layer is set, so the defaults cannot replace it. The
    /// handle is read only after AppendEntity, because an entity receives its handle when it is
    /// added to the database.
    /// </summary>
    public T Add<T>(T e, string layer, string role) where T : Entity
    {
        e.SetDatabaseDefaults(Db);
        e.LayerId = _layers[layer];
        Space.AppendEntity(e);
        Tr.AddNewlyCreatedDBObject(e, true);
        DrawingStore.Tag(e, S.Id, role);
        Handles.Add(e.Handle.ToString());
        return e;
    }

    public DBText Text(Vec2 pos, string s, double height, double rotation, AttachmentPoint just, string layer, string role)
    {
        var t = new DBText
        {
            TextString = s,
            Height = height,
            Rotation = rotation,
            TextStyleId = TextStyleId,
            WidthFactor = 0.9,
        };
        t.SetDatabaseDefaults(Db);
        t.Justify = just;
        // BaseLeft text is placed by Position; every other justification is placed by
        // AlignmentPoint.
        if (just == AttachmentPoint.BaseLeft) t.Position = P(pos); else t.AlignmentPoint = P(pos);
        Add(t, layer, role);
        var wdb = HostApplicationServices.WorkingDatabase;
        // AdjustAlignment works against the working database, so Db is made current for the call
        // and the previous database is restored even if it throws.
        try { HostApplicationServices.WorkingDatabase = Db; t.AdjustAlignment(Db); }
        finally { HostApplicationServices.WorkingDatabase = wdb; }
        return t;
    }

    public static string MTextColor(Model.IColorSetting c)
    {
        // An empty result leaves the color of the enclosing text in effect.
        if (c == null) return "";
        return c.ColorIndex > 0
            ? "\\C" + c.ColorIndex + ";"
            : "\\c" + ((c.B << 16) | (c.G << 8) | c.R) + ";";
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added before braces are not doubled. Null
    /// input returns null.
    /// </summary>
    public static string MTextEscape(string s) => s?.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");

    /// <summary>
    /// Подпись объема — мультивыноска с текстом, центрированным на точке привязки.
    /// </summary>
    public MLeader VolumeLabel(Vec2 anchor, string text, double height, double rotation, IColorSetting color,
                               string layer, string role)
    {
        // The 0.9 width factor matches the one MeasureWidth uses, so the measured width fits the
        // content.
        var content = "{\\W0.9;" + MTextEscape(text) + "}";
        var width = MeasureWidth(text, height);

        var ml = new MLeader();
        ml.SetDatabaseDefaults(Db);
        ml.ContentType = ContentType.MTextContent;
        ml.EnableAnnotationScale = false;
        ml.Scale = 1;
        ml.TextStyleId = TextStyleId;
        ml.TextHeight = height;
        ml.TextAngleType = TextAngleType.HorizontalAngle;
        ml.TextAttachmentDirection = TextAttachmentDirection.Horizontal;
        ml.EnableFrameText = false;
        ml.EnableDogleg = false;
        ml.DoglegLength = 0;
        ml.LandingGap = height * 0.2;
        ml.ArrowSize = 0;
        var c = ToColor(color);
        ml.TextColor = c;
        ml.LeaderLineColor = ToColor(S.BlackLabelColor);
        // The arrow block is looked up once per context. If it is missing, ml keeps its default
        // arrow.
        var arrow = ArrowId("_DOT");
        if (!arrow.IsNull) ml.ArrowSymbolId = arrow;
        LabelLeaders.ApplyState(ml, false);

        // This is only a first guess: the top-left corner sits half a width left of the anchor and
        // 0.7 height above it. For width 10, height 2 and anchor (0,0), the guess is (-5, 1.4).
        var textLoc = anchor + new Vec2(-width / 2, height * 0.7);
        var mt = new MText();
        mt.SetDatabaseDefaults(Db);
        mt.TextStyleId = TextStyleId;
        mt.TextHeight = height;
        mt.Rotation = 0;
        mt.Attachment = AttachmentPoint.TopLeft;
        mt.Location = P(textLoc);
        mt.Contents = content;
        mt.Color = c;
        // Two percent of slack over the measured width keeps the text on one line.
        mt.Width = width * 1.02;
        ml.MText = mt;

        var anchor3 = P(anchor);
        var li = ml.AddLeaderLine(anchor3);
        ml.SetDogleg(ml.GetLeaderIndex(li), Vector3d.XAxis);
        Add(ml, layer, role);

        ml.TextLocation = P(textLoc);
        // The real content extents are known only now. The text is shifted so that the centre of
        // its extents lands on the anchor, and shifts below 1e-9 are skipped.
        var ext = ml.GetContentGeomExtents();
        var center = ext.MinPoint + (ext.MaxPoint - ext.MinPoint) / 2;
        var shift = new Vector3d(anchor3.X - center.X, anchor3.Y - center.Y, 0);
        if (shift.Length > 1e-9) ml.TextLocation = ml.TextLocation + shift;
        // The unrotated anchor and text location are tagged before the rotation is applied.
        DrawingStore.TagLabel(ml, S.Id, role, anchor3, ml.TextLocation, Vector3d.XAxis);

        // Rotation is about the anchor, so the anchor point and its NodeKey do not change.
        if (Math.Abs(rotation) > 1e-9)
            ml.TransformBy(Matrix3d.Rotation(rotation, Vector3d.ZAxis, anchor3));
        DrawingStore.SyncFixedLabelPoints(ml);
        // A user offset stored for this node key is added after the rotation, so it is applied in
        // drawing axes.
        if (MovedVolumes != null && MovedVolumes.TryGetValue(LabelLeaders.NodeKey(anchor3), out var mv))
            ml.TextLocation = ml.TextLocation + mv;
        LabelLeaders.Update(ml);
        return ml;
    }

    private bool _dotTried;
    private ObjectId _dotArrow = ObjectId.Null;

    private ObjectId ArrowId(string name)
    {
        // The result of the first attempt, found or not, is returned on every later call.
        if (_dotTried) return _dotArrow;
        _dotTried = true;
        try
        {
            var bt = (BlockTable)Tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
            if (!bt.Has(name))
            {
                // Блок стрелки создается при установке DIMBLK, после чего прежнее значение восстанавливается.
                var before = Application.GetSystemVariable("DIMBLK") as string ?? "";
                Application.SetSystemVariable("DIMBLK", name);
                // Setting DIMBLK creates the arrow block as a side effect. The previous value is
                // then restored, or "." when it was empty.
                Application.SetSystemVariable("DIMBLK", before.Length > 0 ? before : ".");
            }
            // The table is checked again because the block may have just been created.
            if (bt.Has(name)) _dotArrow = bt[name];
        }
        catch (Exception) { /* стрелку подставит сам AutoCAD */ }
        return _dotArrow;
    }

    /// <summary>
    /// Подпись в узле: рабочая и красная отметки в верхней строке, черная отметка — в нижней.
    /// </summary>
    public MLeader NodeLabel(Vec2 node, string work, string red, string black, double height, double rotation,
        IColorSetting workColor, IColorSetting redColor, IColorSetting blackColor,
        string layer, string role)
    {
        // Empty parts become null so that they drop out of the layout below.
        string Part(string txt, IColorSetting col) =>
            string.IsNullOrEmpty(txt) ? null : "{" + MTextColor(col) + MTextEscape(txt) + "}";
        var wp = Part(work, workColor);
        var rp = Part(red, redColor);
        var bp = Part(black, blackColor);
        // When both work and red are present they are joined by two non-breaking spaces; otherwise
        // the one present is used. If the top line is empty, the black value moves up to it.
        var top = wp != null && rp != null ? wp + "\\~\\~" + rp : wp ?? rp ?? "";
        var bot = bp ?? "";
        if (top.Length == 0) { top = bot; bot = ""; }
        // верхняя строка выравнивается по левому краю, нижняя — по правому
        var content = "{\\W0.9;\\pql;" + top + (bot.Length > 0 ? "\\P\\pqr;" + bot : "") + "}";
        double wt = MeasureWidth(top, height), wb = MeasureWidth(bot, height);
        double wr = MeasureWidth(rp, height), wlt = MeasureWidth(wp, height);
        // With both work and red present, bgap is the measured width of the two spaces, found as
        // total minus parts and never below zero; otherwise it is 0.7 height. cx places the node
        // under the middle of that gap. For example, wlt=6, wr=5 and wt=12 give bgap=1 and cx=6.5.
        // Without work, cx=-0.35 height, so the text starts right of the node.
        double bgap = wp != null && rp != null ? Math.Max(0, wt - wlt - wr) : height * 0.7;
        double cx = wp != null ? wlt + bgap / 2 : -bgap / 2;
        var dir = new Vec2(1, 0);
        var n = dir.PerpLeft;
        // The text is lifted along dir's left perpendicular by 4/3 of the height.
        var textLoc = node - dir * cx + n * (height * 4.0 / 3);

        var ml = new MLeader();
        ml.SetDatabaseDefaults(Db);
        ml.ContentType = ContentType.MTextContent;
        ml.EnableAnnotationScale = false;
        ml.Scale = 1;
        ml.TextStyleId = TextStyleId;
        ml.TextHeight = height;
        ml.TextAngleType = TextAngleType.HorizontalAngle;
        ml.TextAttachmentDirection = TextAttachmentDirection.Horizontal;
        ml.EnableFrameText = false;
        ml.EnableDogleg = false;
        ml.DoglegLength = 0;
        ml.LandingGap = height * 0.2;
        ml.ArrowSize = 0;
        var c = ToColor(blackColor);
        ml.TextColor = c;
        // Both the text and the leader take the black-value color.
        ml.LeaderLineColor = c;
        LabelLeaders.ApplyState(ml, false);

        var mt = new MText();
        mt.SetDatabaseDefaults(Db);
        mt.TextStyleId = TextStyleId;
        mt.TextHeight = height;
        mt.Rotation = 0;
        mt.Attachment = AttachmentPoint.TopLeft;
        mt.Location = P(textLoc);
        mt.Contents = content;
        mt.Color = c;
        // The width is taken from the wider of the two lines.
        mt.Width = Math.Max(wt, wb) * 1.02;
        ml.MText = mt;

        var anchor = P(node);
        var li = ml.AddLeaderLine(anchor);
        ml.SetDogleg(ml.GetLeaderIndex(li), new Vector3d(dir.X, dir.Y, 0));
        Add(ml, layer, role);

        ml.TextLocation = P(textLoc);
        DrawingStore.TagLabel(ml, S.Id, role, anchor, ml.TextLocation, Vector3d.XAxis);
        if (Math.Abs(rotation) > 1e-9)
            ml.TransformBy(Matrix3d.Rotation(rotation, Vector3d.ZAxis, anchor));
        DrawingStore.SyncFixedLabelPoints(ml);
        // Node labels read MovedLabels; volume labels read MovedVolumes.
        if (MovedLabels != null && MovedLabels.TryGetValue(LabelLeaders.NodeKey(anchor), out var mv))
            ml.TextLocation = ml.TextLocation + mv;
        LabelLeaders.Update(ml);
        return ml;
    }

    private readonly Dictionary<string, double> _widthCache = new();

    private double MeasureWidth(string line, double height)
    {
        if (string.IsNullOrEmpty(line)) return 0;
        // The height is written in round-trip format, so labels of different heights never share a
        // cache entry. The cache lives as long as this context.
        var key = height.ToString("R") + "|" + line;
        if (_widthCache.TryGetValue(key, out var w)) return w;
        // The measuring MText is never added to the database and is disposed after reading
        // ActualWidth.
        using (var mt = new MText())
        {
            mt.SetDatabaseDefaults(Db);
            mt.TextStyleId = TextStyleId;
            mt.TextHeight = height;
            mt.Contents = "{\\W0.9;" + line + "}";
            w = mt.ActualWidth;
        }
        // If the measured width is not positive, the fallback is 0.75 height per character. For
        // height 2 and 5 characters, that gives 7.5.
        if (w <= 0) w = height * 0.75 * line.Length;
        _widthCache[key] = w;
        return w;
    }

    public Polyline Poly(IReadOnlyList<Vec2> pts, bool closed, string layer, string role)
    {
        var pl = new Polyline(pts.Count);
        // Vertices get zero bulge and zero widths, so every segment is straight.
        for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, P2(pts[i]), 0, 0, 0);
        pl.Closed = closed;
        return Add(pl, layer, role);
    }

    public Line Line(Vec2 a, Vec2 b, string layer, string role)
        => Add(new Line(P(a), P(b)), layer, role);

    private void EnsureLayers()
    {
        var lt = (LayerTable)Tr.GetObject(Db.LayerTableId, OpenMode.ForRead);
        // Existing layers are reused by their actual name, and their properties are left as they
        // are. Only missing layers are created from the table defaults. A null S gives the default
        // prefix.
        foreach (var (key, color, lw) in Layers.All)
        {
            var name = Layers.Actual(key, S?.LayerPrefix);
            if (lt.Has(name))
            {
                _layers[key] = lt[name];
                continue;
            }
            // The table is upgraded to write at most once, on the first missing layer.
            if (!lt.IsWriteEnabled) lt.UpgradeOpen();
            var rec = new LayerTableRecord
            {
                Name = name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, color),
                LineWeight = lw,
                IsPlottable = key != Layers.SmallPieces,
            };
            _layers[key] = lt.Add(rec);
            Tr.AddNewlyCreatedDBObject(rec, true);
        }
    }

    private void EnsureTextStyle()
    {
        var tst = (TextStyleTable)Tr.GetObject(Db.TextStyleTableId, OpenMode.ForRead);
        // An existing style of this name is reused unchanged, including its font.
        if (tst.Has(TextStyleName)) { TextStyleId = tst[TextStyleName]; return; }
        tst.UpgradeOpen();
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // The font is chosen by which files exist in the system fonts folder. One file is checked
        // first, then either of two alternative file names, and otherwise Arial is used.
        string font = System.IO.File.Exists(System.IO.Path.Combine(fonts, "isocpeur.ttf")) ? "ISOCPEUR"
            : System.IO.File.Exists(System.IO.Path.Combine(fonts, "GOST_A.TTF"))
              || System.IO.File.Exists(System.IO.Path.Combine(fonts, "GOST type A.ttf")) ? "GOST type A"
            : "Arial";
        var rec = new TextStyleTableRecord
        {
            Name = TextStyleName,
            Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(font, false, false, 0, 0),
        };
        TextStyleId = tst.Add(rec);
        Tr.AddNewlyCreatedDBObject(rec, true);
    }

    /// <summary>
    /// Returns the linetype scale that makes one pattern repetition span patternMm converted by
    /// S.MmToUnits. The result is divided by LTSCALE and, when MSLTSCALE is on, by vp, the
    /// reciprocal of the current annotation scale's Scale. For patternMm 10, MmToUnits 1, pattern
    /// 0.5 and LTSCALE 1, it returns 20.
    /// </summary>
    public double LinetypeScaleFor(ObjectId linetypeId, double patternMm)
    {
        try
        {
            var lt = (LinetypeTableRecord)Tr.GetObject(linetypeId, OpenMode.ForRead);
            double pattern = lt.PatternLength;
            // A zero-length pattern, such as a continuous one, needs no scaling.
            if (pattern <= 1e-9) return 1;
            double vp = 1;
            if (Convert.ToInt32(Application.GetSystemVariable("MSLTSCALE")) != 0)
            {
                var cs = Db.Cannoscale;
                double k = cs?.Scale ?? 1.0;
                if (k > 1e-12) vp = 1.0 / k;
            }
            double lts = Db.Ltscale > 1e-12 ? Db.Ltscale : 1.0;
            double raw = patternMm * S.MmToUnits / (pattern * lts * vp);
            // Results outside (1e-6, 1e6), and any exception, give 1.
            return raw > 1e-6 && raw < 1e6 ? raw : 1;
        }
        catch { return 1; }
    }

    private void EnsureLinetype()
    {
        var name = string.IsNullOrWhiteSpace(S?.ZeroLinetype) ? ZeroLinetype : S.ZeroLinetype.Trim();
        // Continuous always exists in a drawing, so no table lookup or file load is needed.
        if (string.Equals(name, "CONTINUOUS", StringComparison.OrdinalIgnoreCase))
        {
            ZeroLinetypeId = Db.ContinuousLinetype;
            return;
        }
        var ltt = (LinetypeTable)Tr.GetObject(Db.LinetypeTableId, OpenMode.ForRead);
        // A linetype is loaded from two .lin files in turn, with Db made the working database
        // during the load. Errors from one file only move the search on to the next file.
        bool Load(string n)
        {
            if (ltt.Has(n)) return true;
            var wdb = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = Db;
                foreach (var file in new[] { "acadiso.lin", "acad.lin" })
                    try { Db.LoadLineTypeFile(n, file); if (ltt.Has(n)) return true; }
                    catch (Exception) { }
            }
            finally { HostApplicationServices.WorkingDatabase = wdb; }
            return ltt.Has(n);
        }
        // The fallback order is the requested name, then the default, then an ISO dashed type, and
        // finally Continuous if none could be loaded. The warning is added whenever the requested
        // name fails, even when that name is the default.
        if (!Load(name))
        {
            Warnings.Add("Тип линии «" + name + "» не найден в чертеже и в acadiso.lin — линия нулевых работ штриховая.");
            name = ZeroLinetype;
            if (!Load(name)) { name = "ACAD_ISO02W100"; Load(name); }
        }
        ZeroLinetypeId = ltt.Has(name) ? ltt[name] : Db.ContinuousLinetype;
    }

    public static LineWeight ToLineWeight(double mm)
    {
        // Standard lineweights in hundredths of a millimetre, which the cast to LineWeight relies
        // on.
        var weights = new[] { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };
        int target = (int)Math.Round(mm * 100);
        int best = weights[0];
        // The strict comparison keeps the earlier, thinner weight on a tie. For example, 0.33 mm
        // gives a target of 33 and picks 35. Negative input gives 0, and anything above 2.11 mm
        // gives 211.
        foreach (var w in weights) if (Math.Abs(w - target) < Math.Abs(best - target)) best = w;
        return (LineWeight)best;
    }
}
