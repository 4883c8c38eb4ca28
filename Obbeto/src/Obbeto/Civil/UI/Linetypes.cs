using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Obbeto.Civil.Model;

namespace Obbeto.Civil.UI
{
    /// <summary>Типы линий для нулевой линии работ.</summary>
    public static class Linetypes
    {
        /// <summary>
        /// The drawing's linetypes, without ByLayer and ByBlock, plus the current one when the
        /// drawing does not hold it yet (it is loaded from acadiso.lin at build), sorted by name.
        /// </summary>
        public static List<Choice> Choices(Database? db, string? current)
        {
            var names = new List<string>();
            if (db != null)
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    foreach (ObjectId id in table)
                    {
                        var name = ((LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
                        if (!string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(name, "ByBlock", StringComparison.OrdinalIgnoreCase))
                            names.Add(name);
                    }
                    tr.Commit();
                }
            }
            if (!string.IsNullOrWhiteSpace(current) &&
                !names.Contains(current, StringComparer.OrdinalIgnoreCase))
                names.Add(current!);
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .Select(n => new Choice(n, n)).ToList();
        }
    }
}
