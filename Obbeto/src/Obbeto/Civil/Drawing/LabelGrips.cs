/*
 * Replaces the grips of plugin-labelled MLeaders with a single TextGrip at TextLocation. After a
 * drag, LabelLeaders.Update decides whether the leader line shows. Start registers one shared
 * instance for the MLeader class and filters it to entities carrying the plugin's XData
 * application. It then enables overruling globally; repeated calls do nothing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obbeto.Civil.Storage;

namespace Obbeto.Civil.Drawing;

/// <summary>
/// Особая ручка подписей плагина: одна ручка у текста, которая сдвигает только текст, а стрелка
/// остается в своем узле.
/// </summary>
internal sealed class LabelGrips : GripOverrule
{
    private static LabelGrips? _instance;

    private sealed class TextGrip : GripData { }

    public static void Start()
    {
        if (_instance != null) return;
        _instance = new LabelGrips();
        _instance.SetXDataFilter(DrawingStore.RegApp);
        AddOverrule(RXObject.GetClass(typeof(MLeader)), _instance, false);
        Overruling = true;
    }

    private static bool IsLabel(Entity e) => e is MLeader && DrawingStore.TryGetLabel(e, out _, out _, out _);

    public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize,
        Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        // The TextGrip type marks this grip, so that MoveGripPointsAt can tell it apart from
        // ordinary grips.
        if (IsLabel(entity)) grips.Add(new TextGrip { GripPoint = ((MLeader)entity).TextLocation });
        else base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
    }

    public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
        // Any other case goes to the default behaviour. That includes a non-label MLeader, an
        // empty collection, and grips this override did not create.
        if (!IsLabel(entity) || grips.Count == 0 || !(grips[0] is TextGrip))
        {
            base.MoveGripPointsAt(entity, grips, offset, bitFlags);
            return;
        }
        var ml = (MLeader)entity;
        // Only the text location moves; the leader's own points are untouched. Update then shows
        // the line if the text now sits away from its stored position.
        ml.TextLocation = ml.TextLocation + offset;
        LabelLeaders.Update(ml);
    }
}
