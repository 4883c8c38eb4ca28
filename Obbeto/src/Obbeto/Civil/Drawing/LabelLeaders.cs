using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Storage;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Obbeto.Civil.Drawing;

/// <summary>
/// Линия выноски подписи видна, только пока текст сдвинут с места, где его поставил плагин.
/// Перенос текста пользователем отслеживается по изменению объектов открытых чертежей.
/// </summary>
public static class LabelLeaders
{
    /// <summary>Сдвиг меньше этой доли высоты текста считается «на месте».</summary>
    private const double Slack = 0.01;
    /// <summary>Узлы сравниваются с точностью до 1/1000 единицы чертежа.</summary>
    private const double KeyScale = 1000;

    /// <summary>Пока плагин рисует, изменения выносок не отслеживаются.</summary>
    public static bool Suspended { get; set; }

    private static readonly HashSet<ObjectId> Pending = new HashSet<ObjectId>();

    public static void Start()
    {
        var dm = Application.DocumentManager;
        foreach (Document doc in dm) doc.Database.ObjectModified += OnModified;
        dm.DocumentCreated += (_, e) => e.Document.Database.ObjectModified += OnModified;
    }

    public static (long, long) NodeKey(Point3d p)
        => ((long)System.Math.Round(p.X * KeyScale), (long)System.Math.Round(p.Y * KeyScale));

    /// <summary>Показывает или прячет линию выноски; объект меняется, только если состояние другое.</summary>
    public static void ApplyState(MLeader ml, bool shown)
    {
        var type = shown ? LeaderType.StraightLeader : LeaderType.InVisibleLeader;
        if (ml.LeaderLineType != type) ml.LeaderLineType = type;
    }

    /// <summary>Линия выноски видна, если текст сдвинут с места, где его поставил плагин.</summary>
    public static void Update(MLeader ml) => ApplyState(ml, Offset(ml, out _, out _));

    /// <summary>
    /// Сдвиги перенесенных пользователем подписей по ключу их узла: подписей отметок или,
    /// при <paramref name="volumes"/>, подписей объемов.
    /// </summary>
    public static Dictionary<(long, long), Vector3d> CollectMoved(Database db, Transaction tr, IEnumerable<string> handles,
        bool volumes = false)
    {
        var moved = new Dictionary<(long, long), Vector3d>();
        foreach (var h in handles)
        {
            var id = CivilData.Resolve(db, h);
            if (id.IsNull || !(tr.GetObject(id, OpenMode.ForRead) is MLeader ml)) continue;
            if (CartogramDrawer.IsVolumeRole(DrawingStore.GetRole(ml)) == volumes && Offset(ml, out var node, out var offset))
                moved[NodeKey(node)] = offset;
        }
        return moved;
    }

    /// <summary>Сдвиг текста от места, где его поставил плагин; false — подпись на месте или не наша.</summary>
    private static bool Offset(MLeader ml, out Point3d node, out Vector3d offset)
    {
        offset = default;
        if (!DrawingStore.TryGetLabel(ml, out node, out var text, out _)) return false;
        offset = ml.TextLocation - text;
        return offset.Length > ml.TextHeight * Slack;
    }

    /// <summary>
    /// Изменённый объект нельзя открыть на запись, пока идет уведомление, поэтому выноска
    /// исправляется, когда AutoCAD освободится.
    /// </summary>
    private static void OnModified(object sender, ObjectEventArgs e)
    {
        if (Suspended || !(e.DBObject is MLeader ml) || ml.IsErased) return;
        if (!DrawingStore.TryGetLabel(ml, out _, out _, out _)) return;
        if ((ml.LeaderLineType != LeaderType.InVisibleLeader) == Offset(ml, out _, out _)) return;
        if (Pending.Count == 0) Application.Idle += OnIdle;
        Pending.Add(ml.ObjectId);
    }

    private static void OnIdle(object sender, System.EventArgs e)
    {
        Application.Idle -= OnIdle;
        var ids = new List<ObjectId>(Pending);
        Pending.Clear();
        foreach (var id in ids)
        {
            var doc = id.IsErased ? null : Application.DocumentManager.GetDocument(id.Database);
            if (doc == null) continue;
            using (doc.LockDocument())
            using (var tr = id.Database.TransactionManager.StartTransaction())
            {
                Update((MLeader)tr.GetObject(id, OpenMode.ForWrite));
                tr.Commit();
            }
        }
    }
}
