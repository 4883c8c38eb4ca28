/*
 * Reads, adds and removes the elevation leaders that cartograms place on the drawing.
 * CollectLabels walks each cartogram's stored entity handles and keeps the leaders that carry its
 * tag and label data. AddLabel samples both surfaces at a point, draws one user-role leader and
 * records it in the stored handles and the Added edits. DeleteLabels erases leaders. It drops user
 * leaders from Added and records the others in Hidden, so redrawing leaves them out. ClearHidden
 * empties Hidden, and Nearest picks the closest collected leader to a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Drawing;
using Obbeto.Civil.Model;
using Obbeto.Civil.Storage;

namespace Obbeto.Civil.Services
{
    /// <summary>Выноски отметок: добавление и удаление отдельных подписей на чертеже.</summary>
    public static class LabelService
    {
        /// <summary>
        /// One leader as read back from the drawing: the cartogram it belongs to, its node point
        /// and its axis direction.
        /// </summary>
        public struct ExistingLabel { public string CartogramId; public Point3d Node; public Vector3d Axis; }

        /// <summary>Все выноски всех картограмм чертежа.</summary>
        public static List<ExistingLabel> CollectLabels(Database db, IEnumerable<CartogramSettings> cartograms)
        {
            var list = new List<ExistingLabel>();
            // The read-only scan uses an open-close transaction and commits it only to close it;
            // nothing is modified.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var s in cartograms)
                {
                    foreach (var h in DrawingStore.LoadEntityHandles(db, tr, s.Id))
                    {
                        // A stored handle whose object no longer resolves, for example because it
                        // was erased, is skipped.
                        var id = CivilData.Resolve(db, h);
                        if (id.IsNull) continue;
                        var ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                        // The leader must carry the same tag as the cartogram that lists it.
                        // Objects of other types, or with a foreign tag, are ignored.
                        if (ml == null || DrawingStore.GetTag(ml) != s.Id) continue;
                        // Volume leaders are not elevation labels and are excluded. So are leaders
                        // whose stored label data cannot be read.
                        if (CartogramDrawer.IsVolumeRole(DrawingStore.GetRole(ml))) continue;
                        if (!DrawingStore.TryGetLabel(ml, out var node, out var _, out var axis)) continue;
                        list.Add(new ExistingLabel { CartogramId = s.Id, Node = node, Axis = axis });
                    }
                }
                tr.Commit();
            }
            return list;
        }

        /// <summary>Ставит отдельную новую выноску по высотам исходной и проектной поверхностей в указанной точке.</summary>
        public static string AddLabel(Document doc, CartogramSettings s, Point3d world, Vector3d axis)
        {
            // The license check runs before the document is locked or anything is read.
            CartogramService.EnsureLicense();
            Database db = doc.Database;
            double? existing;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // This helper returns null when the surface ref or its handle does not resolve to
                // a TinSurface, or when the elevation lookup throws. A point outside one surface
                // therefore does not abort the label.
                double? Elevation(Transaction t, EntityRef surface)
                {
                    var id = CivilData.Resolve(db, surface?.Handle);
                    if (id.IsNull || !(t.GetObject(id, OpenMode.ForRead) is TinSurface surf)) return null;
                    try { return surf.FindElevationAtXY(world.X, world.Y); }
                    catch { return null; }
                }
                existing = Elevation(tr, s.ExistingSurface);
                double? proposed = Elevation(tr, s.ProposedSurface);
                // A null return means success. A string is the message for the user, and here
                // nothing has been drawn or saved.
                if (existing == null && proposed == null) return "точка вне поверхностей картограммы.";
                double topsoil = s.ApplyTopsoil ? s.TopsoilThickness : 0;
                // The height difference exists only when both elevations are known. For example,
                // existing 100.20, proposed 100.50 and topsoil 0.15 give 100.50 − 100.20 + 0.15 =
                // 0.45. With only one surface hit, the label shows that elevation with no
                // difference.
                double? deltaH = existing.HasValue && proposed.HasValue
                    ? proposed.Value - existing.Value + topsoil
                    : (double?)null;
                // The context uses a zero origin, so the click point is passed in its world XY.
                var ctx = new DrawContext(db, tr, Core.Geometry.Vec2.Zero, s);
                // The axis vector becomes an angle in radians measured from +X.
                double angle = Math.Atan2(axis.Y, axis.X);
                // The finally block clears the flag even when drawing throws. Otherwise leader
                // grouping would stay off for later drawing.
                LabelLeaders.Suspended = true;     // одиночная выноска — сама по себе, влиять на группы не должна
                try
                {
                    CartogramDrawer.Label(ctx, new Core.Geometry.Vec2(world.X, world.Y), angle, existing, proposed,
                        deltaH, CartogramDrawer.RoleUser);
                }
                finally { LabelLeaders.Suspended = false; }
                // New entity handles are appended to the stored list so that CollectLabels and
                // later deletions find this leader.
                var handles = DrawingStore.LoadEntityHandles(db, tr, s.Id);
                handles.AddRange(ctx.Handles);
                DrawingStore.SaveEntityHandles(db, tr, s.Id, handles);
                var edits = DrawingStore.LoadLabelEdits(db, tr, s.Id);
                var node2 = new Autodesk.AutoCAD.Geometry.Point2d(world.X, world.Y);
                // The node goes into Added only once. Clicking the same point again does not add a
                // duplicate entry.
                if (!LabelEdits.Contains(edits.Added, node2)) edits.Added.Add(node2);
                DrawingStore.SaveLabelEdits(db, tr, s.Id, edits);
                tr.Commit();
                return null;
            }
        }

        /// <summary>
        /// Удаляет указанные выноски. Основную выноску картограммы нельзя удалить насовсем —
        /// она пересоздаётся, поэтому её прячут и запоминают в <see cref="LabelEdits.Hidden"/>;
        /// отдельные выноски с ролью «label_user» удаляются полностью.
        /// </summary>
        public static (int hidden, int removed) DeleteLabels(Document doc, IEnumerable<ObjectId> ids)
        {
            CartogramService.EnsureLicense();
            Database db = doc.Database;
            var hidden = 0; var removed = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Edits are cached per cartogram tag. Each record is loaded once on first use and
                // written once after the loop, however many leaders share it.
                var edits = new Dictionary<string, LabelEdits>();
                foreach (var id in ids)
                {
                    // Null, erased and non-leader ids are skipped silently, so mixed selections
                    // are acceptable.
                    if (id.IsNull || id.IsErased || !(tr.GetObject(id, OpenMode.ForRead) is MLeader ml)) continue;
                    string tag = DrawingStore.GetTag(ml);
                    // Untagged leaders and volume leaders are left alone and not counted.
                    if (tag == null || CartogramDrawer.IsVolumeRole(DrawingStore.GetRole(ml))) continue;
                    if (!DrawingStore.TryGetLabel(ml, out var node, out var _, out _)) continue;
                    if (!edits.TryGetValue(tag, out var e)) edits[tag] = e = DrawingStore.LoadLabelEdits(db, tr, tag);
                    var p = new Autodesk.AutoCAD.Geometry.Point2d(node.X, node.Y);
                    // A user leader exists only because of its Added entry, so removing that entry
                    // deletes it for good. Any other leader would be recreated, so its node is put
                    // in Hidden, once.
                    if (DrawingStore.GetRole(ml) == CartogramDrawer.RoleUser)
                    {
                        LabelEdits.Remove(e.Added, p);
                        removed++;
                    }
                    else
                    {
                        if (!LabelEdits.Contains(e.Hidden, p)) e.Hidden.Add(p);
                        hidden++;
                    }
                    // The leader was opened for read, so it must be upgraded before it can be
                    // erased. Both kinds of leader are erased from the drawing.
                    ml.UpgradeOpen();
                    ml.Erase();
                }
                foreach (var kv in edits) DrawingStore.SaveLabelEdits(db, tr, kv.Key, kv.Value);
                tr.Commit();
            }
            return (hidden, removed);
        }

        /// <summary>Показывает все выноски, убранные вручную.</summary>
        public static int ClearHidden(Document doc, CartogramSettings s)
        {
            CartogramService.EnsureLicense();
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var edits = DrawingStore.LoadLabelEdits(doc.Database, tr, s.Id);
                // The count is taken before clearing and is returned as the number of leaders that
                // will show again. The leaders themselves are not redrawn here.
                int n = edits.Hidden.Count;
                edits.Hidden.Clear();
                DrawingStore.SaveLabelEdits(doc.Database, tr, s.Id, edits);
                tr.Commit();
                return n;
            }
        }

        /// <summary>
        /// Returns null for an empty list. Otherwise it returns the leader with the smallest
        /// squared XY distance; on ties the earlier one in the list wins, because OrderBy is
        /// stable.
        /// </summary>
        public static ExistingLabel? Nearest(List<ExistingLabel> labels, Point3d p)
        {
            if (labels.Count == 0) return null;
            return labels.OrderBy(l => Sq(l.Node, p)).First();
        }

        /// <summary>
        /// The distance is squared, with no square root, because it is used only for ordering. Z is
        /// ignored.
        /// </summary>
        private static double Sq(Point3d a, Point3d b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
    }
}
