/*
 * Persists cartogram settings and their companion data in the drawing, and tags the drawing's
 * entities so they can be traced back to a cartogram. Each cartogram's settings are stored as XML
 * text in an Xrecord under the OBBETO dictionary of the named-objects dictionary, keyed by its id.
 * Companion Xrecords keyed by id plus "_ENT", "_LBL" or "_GRD" hold member handles, label edits
 * and grid state. Callers supply the transaction except in LoadAll, which opens its own. Entities
 * carry XData under the same registered app name, so EnsureRegApp must run in a transaction before
 * Tag or TagLabel.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obbeto.Civil.Model;

namespace Obbeto.Civil.Storage
{
    /// <summary>Multiple cartograms per drawing. Each lives as an Xrecord in a DBDictionary
    /// under the NOD (survives save/reload). Settings are stored as one or more Xrecord
    /// string chunks.</summary>
    public static class DrawingStore
    {
        /// <summary>
        /// The same text is used twice: here as a dictionary key, and in RegApp as the registered
        /// application name for XData.
        /// </summary>
        public const string DictName = "OBBETO";      // NOD key to the Obbeto dictionary
        public const string RegApp = "OBBETO";
        private const string EntSuffix = "_ENT";        // Xrecord of per-cartogram entity handles
        private const string LblSuffix = "_LBL";        // Xrecord of manual label edits
        private const string GridSuffix = "_GRD";       // Xrecord of grid group order + built signature
        /// <summary>
        /// Maximum characters per Text value; longer strings are split in order, so 600 characters
        /// become values of 250, 250 and 100 characters.
        /// </summary>
        private const int Chunk = 250;

        /// <summary>
        /// Returns every readable settings record sorted by name in the current culture. Records
        /// whose XML cannot be read are dropped silently, and a drawing without the dictionary
        /// yields an empty list.
        /// </summary>
        public static List<CartogramSettings> LoadAll(Database db)
        {
            var list = new List<CartogramSettings>();
            using (var oct = db.TransactionManager.StartOpenCloseTransaction())
            {
                var dict = GetDict(db, oct, false);
                if (dict == null) return list;
                foreach (var e in dict)
                {
                    // Companion X-record entries ("<id>_ENT"/"_LBL"/"_GRD") share the dict.
                    if (e.Key.EndsWith(EntSuffix, StringComparison.Ordinal) ||
                        e.Key.EndsWith(LblSuffix, StringComparison.Ordinal) ||
                        e.Key.EndsWith(GridSuffix, StringComparison.Ordinal)) continue;
                    var rec = (Xrecord)oct.GetObject(e.Value, OpenMode.ForRead);
                    var s = Deserialize(rec.Data);
                    if (s != null) list.Add(s);
                }
                oct.Commit();
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return list;
        }

        /// <summary>
        /// Creates the dictionary on first save, and overwrites the record in place when the id
        /// already exists.
        /// </summary>
        public static void Save(Database db, Transaction tr, CartogramSettings s)
        {
            var dict = GetDict(db, tr, true);
            SetXrecord(dict, tr, s.Id, Serialize(s));
        }

        /// <summary>
        /// Removes the settings record and all three companions; absent keys are skipped. Each
        /// Xrecord is taken out of the dictionary and then erased so no orphan stays behind.
        /// </summary>
        public static void Delete(Database db, Transaction tr, string id)
        {
            var dict = GetDict(db, tr, false);
            if (dict == null) return;
            foreach (var key in new[] { id, id + EntSuffix, id + LblSuffix, id + GridSuffix })
            {
                if (!dict.Contains(key)) continue;
                dict.UpgradeOpen();
                var oid = dict.GetAt(key);
                dict.Remove(key);
                tr.GetObject(oid, OpenMode.ForWrite).Erase();
            }
        }

        /// <summary>Reads the entity handle rows of a cartogram, one text value per member
        /// entity. Plain text so it stays readable in the drawing's NOD.</summary>
        public static List<string> LoadEntityHandles(Database db, Transaction tr, string id)
        {
            var list = new List<string>();
            var dict = GetDict(db, tr, false);
            // A missing dictionary or record gives an empty list, which callers get the same way
            // as a cartogram with no members.
            if (dict == null || !dict.Contains(id + EntSuffix)) return list;
            var rec = (Xrecord)tr.GetObject(dict.GetAt(id + EntSuffix), OpenMode.ForRead);
            if (rec.Data == null) return list;
            foreach (TypedValue tv in rec.Data)
                list.Add((string)tv.Value);
            return list;
        }

        public static void SaveEntityHandles(Database db, Transaction tr, string id, IEnumerable<string> handles)
        {
            var dict = GetDict(db, tr, true);
            var rb = new ResultBuffer();
            foreach (var h in handles) rb.Add(new TypedValue((int)DxfCode.Text, h));
            SetXrecordData(dict, tr, id + EntSuffix, rb);
        }

        /// <summary>
        /// An Int16 marker switches the target list: points after marker 1 go to Added, and points
        /// after any other marker go to Hidden. The Z coordinate is discarded.
        /// </summary>
        public static LabelEdits LoadLabelEdits(Database db, Transaction tr, string id)
        {
            var edits = new LabelEdits();
            var dict = GetDict(db, tr, false);
            if (dict == null || !dict.Contains(id + LblSuffix)) return edits;
            var rec = (Xrecord)tr.GetObject(dict.GetAt(id + LblSuffix), OpenMode.ForRead);
            if (rec.Data == null) return edits;
            int kind = 0;
            foreach (TypedValue tv in rec.Data)
            {
                if (tv.TypeCode == (int)DxfCode.Int16) { kind = (short)tv.Value; continue; }
                if (!(tv.Value is Point3d p)) continue;
                (kind == 1 ? edits.Added : edits.Hidden).Add(new Autodesk.AutoCAD.Geometry.Point2d(p.X, p.Y));
            }
            return edits;
        }

        public static void SaveLabelEdits(Database db, Transaction tr, string id, LabelEdits edits)
        {
            var dict = GetDict(db, tr, true);
            var rb = new ResultBuffer();
            // Writes a marker followed by its points; two added points and one hidden point give
            // [1, a, b, 2, c], with Z set to 0.
            Action<short, List<Autodesk.AutoCAD.Geometry.Point2d>> put = (kind, pts) =>
            {
                rb.Add(new TypedValue((int)DxfCode.Int16, kind));
                foreach (var q in pts)
                    rb.Add(new TypedValue((int)DxfCode.XCoordinate, new Point3d(q.X, q.Y, 0)));
            };
            put(1, edits.Added);
            put(2, edits.Hidden);
            SetXrecordData(dict, tr, id + LblSuffix, rb);
        }

        /// <summary>
        /// Layout: [0] built flag as Int16, [1] signature, [2..] chunks of the group text joined
        /// back in order. Fewer than three values leaves every default in place.
        /// </summary>
        public static GridState LoadGridState(Database db, Transaction tr, string id)
        {
            var st = new GridState();
            var dict = GetDict(db, tr, false);
            if (dict == null || !dict.Contains(id + GridSuffix)) return st;
            var rec = (Xrecord)tr.GetObject(dict.GetAt(id + GridSuffix), OpenMode.ForRead);
            var tvs = rec.Data?.AsArray();
            if (tvs == null || tvs.Length < 3) return st;
            // Any nonzero short counts as built; a value of another type counts as not built.
            st.GridBuilt = tvs[0].Value is short built && built != 0;
            st.Signature = tvs[1].Value as string;
            var sb = new System.Text.StringBuilder();
            for (int i = 2; i < tvs.Length; i++) sb.Append(tvs[i].Value as string);
            st.Groups = sb.ToString();
            return st;
        }

        public static void SaveGridState(Database db, Transaction tr, string id, GridState st)
        {
            var dict = GetDict(db, tr, true);
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.Int16, (short)(st.GridBuilt ? 1 : 0)),
                                      new TypedValue((int)DxfCode.Text, st.Signature ?? ""));
            var s = st.Groups ?? "";
            // The first group chunk is always written, even when empty, so the record has the
            // three values LoadGridState needs. Example: 600 characters give one chunk of 250
            // here, then the loop adds 250 and 100.
            rb.Add(new TypedValue((int)DxfCode.Text, s.Length <= Chunk ? s : s.Substring(0, Chunk)));
            for (int off = Chunk; off < s.Length; off += Chunk)
                rb.Add(new TypedValue((int)DxfCode.Text, s.Substring(off, Math.Min(Chunk, s.Length - off))));
            SetXrecordData(dict, tr, id + GridSuffix, rb);
        }

        /// <summary>The Obbeto role tag of any object, or null.</summary>
        public static string GetRole(DBObject o)
        {
            using (var rb = o.GetXDataForApplication(RegApp))
            {
                if (rb == null) return null;
                var a = rb.AsArray();
                // XData layout written by Tag: [0] app name, [1] cartogram id, [2] role. Shorter
                // data yields null.
                return a.Length > 2 ? a[2].Value as string : null;
            }
        }

        /// <summary>
        /// Adds the OBBETO entry to the RegAppTable only when it is absent, so repeated calls are
        /// harmless.
        /// </summary>
        public static void EnsureRegApp(Database db, Transaction tr)
        {
            var regT = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (regT.Has(RegApp)) return;
            regT.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = RegApp };
            regT.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        public static void Tag(Entity e, string cartogramId, string role)
        {
            // Writes the three-value layout that GetTag and GetRole read by index.
            e.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, cartogramId),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, role));
        }

        /// <summary>
        /// Index layout read by TryGetLabel and SyncFixedLabelPoints: 3 node, 4 default text, 5
        /// axis, 6 fixed node, 7 fixed text. The axis is stored as a Point3d because the 1013 slot
        /// takes a point value.
        /// </summary>
        public static void TagLabel(Entity e, string cartogramId, string role, Point3d node, Point3d defaultText, Vector3d axis)
        {
            // Node and text position are stored as world positions (1011), the axis as a world
            // direction (1013); the fixed anchors (1010) keep the original location.
            e.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, cartogramId),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, role),
                new TypedValue((int)DxfCode.ExtendedDataWorldXCoordinate, node),
                new TypedValue((int)DxfCode.ExtendedDataWorldXCoordinate, defaultText),
                new TypedValue((int)DxfCode.ExtendedDataWorldXDir, new Point3d(axis.X, axis.Y, axis.Z)),
                new TypedValue((int)DxfCode.ExtendedDataXCoordinate, node), // FixedNode
                new TypedValue((int)DxfCode.ExtendedDataXCoordinate, defaultText) // FixedText
            );
        }

        /// <summary>Copies the label's current node and text position into the fixed anchor
        /// slots, so the next Update starts from where the user left the label. Records
        /// without fixed anchor slots are left unchanged.</summary>
        public static void SyncFixedLabelPoints(Entity e)
        {
            using (var rb = e.GetXDataForApplication(RegApp))
            {
                if (rb == null) return;
                var tv = rb.AsArray();
                if (tv.Length < 8) return;                          // legacy schema → nothing to update
                // Indexes 3 and 4 are world positions that AutoCAD moves with the entity, whereas
                // the 1010 anchors at 6 and 7 stay put until copied here.
                tv[6] = new TypedValue((int)DxfCode.ExtendedDataXCoordinate, (Point3d)tv[3].Value); // = current node
                tv[7] = new TypedValue((int)DxfCode.ExtendedDataXCoordinate, (Point3d)tv[4].Value); // = current text position
                e.XData = new ResultBuffer(tv);
            }
        }

        /// <summary>Reads node/defaultText/axis. When the fixed anchors are present they
        /// replace node and defaultText. Returns <c>false</c> for unmanaged or data-corrupt
        /// objects.</summary>
        public static bool TryGetLabel(DBObject o, out Point3d node, out Point3d defaultText, out Autodesk.AutoCAD.Geometry.Vector3d axis)
        {
            // These defaults are also what callers receive when the method returns false.
            node = defaultText = Point3d.Origin;
            axis = Autodesk.AutoCAD.Geometry.Vector3d.XAxis;
            using (var rb = o.GetXDataForApplication(RegApp))
            {
                if (rb == null) return false;
                var tv = rb.AsArray();
                if (tv.Length < 5) return false;
                // Both slots must hold points; a different type in either one means the data is
                // treated as unusable.
                if (!(tv[3].Value is Point3d n) || !(tv[4].Value is Point3d t)) return false;
                node = n; defaultText = t;
                // Axis from the vector slot; missing/zero → X axis so old records still update.
                if (tv.Length > 5 && tv[5].Value is Point3d ax)
                {
                    var v = ax.GetAsVector();
                    // A vector of length 1e-9 or less, such as a zero axis, keeps the X axis and
                    // is never normalised.
                    if (v.Length > 1e-9) axis = v.GetNormal();
                }
                // When both fixed anchors are present they win over the moving positions, so
                // Update starts from the last synced location.
                if (tv.Length > 7 && tv[6].Value is Point3d fn && tv[7].Value is Point3d ft)
                {
                    node = fn; defaultText = ft;
                }
                return true;
            }
        }

        public static string GetTag(DBObject o)
        {
            using (var rb = o.GetXDataForApplication(RegApp))
            {
                if (rb == null) return null;
                var a = rb.AsArray();
                // Index 1 holds the cartogram id written by Tag and TagLabel.
                return a.Length > 1 ? a[1].Value as string : null;
            }
        }

        // ---- dictionary + Xrecord plumbing ----------------------------------

        private static DBDictionary GetDict(Database db, Transaction tr, bool create)
        {
            // Returns the dictionary opened for read, and null when it is absent and create is
            // false. Callers that write must upgrade it, as Delete and SetXrecordData do.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(DictName))
                return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
            if (!create) return null;
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(DictName, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        private static void SetXrecord(DBDictionary dict, Transaction tr, string key, string text)
        {
            var rb = new ResultBuffer();
            // Empty text produces an empty buffer, which Deserialize later turns into null.
            for (int off = 0; off < text.Length; off += Chunk)
                rb.Add(new TypedValue((int)DxfCode.Text, text.Substring(off, Math.Min(Chunk, text.Length - off))));
            SetXrecordData(dict, tr, key, rb);
        }

        /// <summary>Store a pre-built ResultBuffer under a dictionary key, replacing the existing data on resave.</summary>
        private static void SetXrecordData(DBDictionary dict, Transaction tr, string key, ResultBuffer rb)
        {
            // An existing record keeps its ObjectId, and all of its old data is replaced.
            if (dict.Contains(key))
            {
                ((Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite)).Data = rb;
                return;
            }
            dict.UpgradeOpen();
            var xr = new Xrecord { Data = rb };
            dict.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>
        /// A single serializer instance is shared by Serialize, Deserialize and Clone.
        /// </summary>
        private static readonly System.Xml.Serialization.XmlSerializer Serializer =
            new System.Xml.Serialization.XmlSerializer(typeof(CartogramSettings));

        private static string Serialize(CartogramSettings s)
        {
            var sb = new System.Text.StringBuilder();
            using (var w = new System.IO.StringWriter(sb)) Serializer.Serialize(w, s);
            return sb.ToString();
        }

        /// <summary>
        /// Joins the chunks in stored order, then parses with DTD processing prohibited and no
        /// resolver. Any exception, or a null buffer, returns null.
        /// </summary>
        private static CartogramSettings Deserialize(ResultBuffer rb)
        {
            if (rb == null) return null;
            var sb = new System.Text.StringBuilder();
            foreach (TypedValue tv in rb) sb.Append(tv.Value as string);
            try
            {
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                using (var r = new System.IO.StringReader(sb.ToString()))
                using (var x = System.Xml.XmlReader.Create(r, settings))
                    return (CartogramSettings)Serializer.Deserialize(x);
            }
            catch { return null; }
        }

        /// <summary>XML round-trip — a deep copy of the settings.</summary>
        public static CartogramSettings Clone(CartogramSettings s) => Deserialize(ToBuffer(Serialize(s)));

        /// <summary>
        /// Uses the same chunking as SetXrecord, but only in memory, so Clone exercises the same
        /// read path as stored records.
        /// </summary>
        private static ResultBuffer ToBuffer(string text)
        {
            var rb = new ResultBuffer();
            for (int off = 0; off < text.Length; off += Chunk)
                rb.Add(new TypedValue((int)DxfCode.Text, text.Substring(off, Math.Min(Chunk, text.Length - off))));
            return rb;
        }
    }
}
