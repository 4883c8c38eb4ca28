/*
 * Tests how moved cartogram labels, which are multileaders storing their node and their drawn text
 * point, are detected and carried through a rebuild. Each test builds a fresh cartogram over a
 * plane that crosses zero at x = 30. Labels reads every label back with its node, its text offset
 * from the stored point and whether its leader is visible. Edit changes one multileader in its own
 * committed transaction, so later reads see the change.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obbeto.Civil;
using Obbeto.Civil.Drawing;
using Obbeto.Civil.Model;
using Obbeto.Civil.Services;
using Obbeto.Civil.Storage;
using Xunit;

namespace Obbeto.Tests;

[Collection(TestDrawing.Collection)]
public class LabelTrackingTests
{
    /// <summary>
    /// Distinct offsets for node labels and volume labels let the assertions tell which kind of
    /// label kept which move.
    /// </summary>
    private static readonly Vector3d LabelMove = new Vector3d(3, 2, 0), VolumeMove = new Vector3d(-1, 4, 0);
    private static bool _started;

    private readonly TestDrawing _d = new TestDrawing();
    private readonly CartogramSettings _s;

    public LabelTrackingTests()
    {
        // The plugin is initialised only once for all instances of this class, because the test
        // framework creates a new instance for each test.
        if (!_started) { new PluginApp().Initialize(); _started = true; }
        var eg = _d.AddSurface("EG", 0, 0, 100, 60, (x, y) => 0);
        var fg = _d.AddSurface("FG", 0, 0, 100, 60, (x, y) => 0.02 * (x - 30));
        _s = _d.Settings(eg, fg);
        _s.StepX = 20;
        CartogramService.Build(_d.Doc, _s);
    }

    /// <summary>The cartogram's multileaders with their node and the offset of the text from where it was drawn.</summary>
    private List<(ObjectId Id, bool Volume, Point3d Node, Vector3d Offset, bool Leader)> Labels()
    {
        using (var tr = _d.Db.TransactionManager.StartTransaction())
            return DrawingStore.LoadEntityHandles(_d.Db, tr, _s.Id)
                .Select(h => tr.GetObject(Civil.CivilIo.CivilData.Resolve(_d.Db, h), OpenMode.ForRead) as MLeader)
                .Where(ml => ml != null && DrawingStore.TryGetLabel(ml, out _, out _, out _))
                .Select(ml =>
                {
                    DrawingStore.TryGetLabel(ml, out var node, out var text, out _);
                    // The offset is zero for a label that was never moved. Leader is true only
                    // when the leader line type is anything other than invisible.
                    return (ml.ObjectId, CartogramDrawer.IsVolumeRole(DrawingStore.GetRole(ml)), node, ml.TextLocation - text,
                        ml.LeaderLineType != LeaderType.InVisibleLeader);
                }).ToList();
    }

    private void Edit(ObjectId id, System.Action<MLeader> edit)
    {
        using (var tr = _d.Db.TransactionManager.StartTransaction())
        {
            edit((MLeader)tr.GetObject(id, OpenMode.ForWrite));
            tr.Commit();
        }
    }

    /// <summary>
    /// Compares vectors within 1e-9 and prints the actual offset when the check fails.
    /// </summary>
    private static void AssertOffset(Vector3d expected, Vector3d actual) => Assert.True((expected - actual).Length < 1e-9, actual.ToString());

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MovedLabelsKeepTheirOffsetThroughRebuildOnlyWhenAsked(bool keep)
    {
        var before = Labels();
        // Freshly drawn labels show no leader.
        Assert.All(before, l => Assert.False(l.Leader));
        var label = before.First(l => !l.Volume);
        var volume = before.First(l => l.Volume);
        Edit(label.Id, ml => ml.TextLocation += LabelMove);
        Edit(volume.Id, ml => ml.TextLocation += VolumeMove);

        using (var tr = _d.Db.TransactionManager.StartTransaction())
        {
            var handles = DrawingStore.LoadEntityHandles(_d.Db, tr, _s.Id);
            // CollectMoved keys the moved labels by node, and the volumes flag selects volume
            // labels instead of node labels. Each map holds only the single label moved above.
            var labels = LabelLeaders.CollectMoved(_d.Db, tr, handles);
            var volumes = LabelLeaders.CollectMoved(_d.Db, tr, handles, volumes: true);
            Assert.Equal(new[] { LabelLeaders.NodeKey(label.Node) }, labels.Keys);
            Assert.Equal(new[] { LabelLeaders.NodeKey(volume.Node) }, volumes.Keys);
            AssertOffset(LabelMove, labels.Values.Single());
            AssertOffset(VolumeMove, volumes.Values.Single());
        }

        // With keep set, the rebuild reapplies each stored offset and shows the leader. Without
        // it, the labels return to their drawn place with hidden leaders.
        _s.KeepMovedLabels = keep;
        CartogramService.Build(_d.Doc, _s);
        var after = Labels();
        Assert.Equal(before.Count, after.Count);
        foreach (var (moved, by) in new[] { (label, LabelMove), (volume, VolumeMove) })
        {
            // Labels are matched across the rebuild by kind and node key, because their object ids
            // change.
            var again = after.Single(l => l.Volume == moved.Volume && LabelLeaders.NodeKey(l.Node).Equals(LabelLeaders.NodeKey(moved.Node)));
            AssertOffset(keep ? by : new Vector3d(), again.Offset);
            Assert.Equal(keep, again.Leader);
        }
        Assert.Equal(keep ? 2 : 0, after.Count(l => l.Leader));
    }

    [Fact]
    public void MovedTextShowsLeaderAndTextBackInPlaceHidesIt()
    {
        var label = Labels().First(l => !l.Volume);
        Edit(label.Id, ml => ml.TextLocation += LabelMove);
        _d.Run("KG_LIST");                                  // the host goes idle after a command
        Assert.True(Labels().Single(l => l.Id == label.Id).Leader);

        Edit(label.Id, ml => ml.TextLocation -= LabelMove);
        _d.Run("KG_LIST");
        Assert.False(Labels().Single(l => l.Id == label.Id).Leader);
    }

    [Fact]
    public void DraggingTheGripMovesTextAloneAndShowsLeader()
    {
        var label = Labels().First(l => !l.Volume);
        Point3d arrow = default, text = default;
        Edit(label.Id, ml =>
        {
            arrow = ml.GetFirstVertex(0);
            text = ml.TextLocation;
            var grips = new GripDataCollection();
            // A label offers a single grip, at its text. Moving that grip shifts only the text, so
            // the arrow vertex stays on the node.
            ml.GetGripPoints(grips, 1, 3, Vector3d.ZAxis, GetGripPointsFlags.GripPointsOnly);
            Assert.Equal(new[] { text }, grips.Select(g => g.GripPoint));
            ml.MoveGripPointsAt(grips, LabelMove, 0);
        });
        Edit(label.Id, ml =>
        {
            Assert.Equal(arrow, ml.GetFirstVertex(0));
            Assert.Equal(text + LabelMove, ml.TextLocation);
        });
        Assert.True(Labels().Single(l => l.Id == label.Id).Leader);
    }
}
