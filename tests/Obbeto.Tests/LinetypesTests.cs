/*
 * Checks that Linetypes.Choices lists the linetypes of a drawing in name order, plus the current
 * one when the drawing lacks it, and never lists a name twice. The database is built with its
 * default records, and HIDDEN is added in a committed transaction.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Obbeto.Civil.UI;
using Xunit;

namespace Obbeto.Tests;

public class LinetypesTests
{
    [Fact]
    public void Choices_ListDrawingLinetypesAndCurrentOnce()
    {
        var db = new Database(true, true);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForWrite);
            var hidden = new LinetypeTableRecord { Name = "HIDDEN" };
            table.Add(hidden);
            tr.AddNewlyCreatedDBObject(hidden, true);
            tr.Commit();
        }

        // DASHED is not in the drawing but is current, so it is added to the list once.
        Assert.Equal(new[] { "Continuous", "DASHED", "HIDDEN" },
            Linetypes.Choices(db, "DASHED").Select(c => (string)c.Value));
        // "hidden" matches HIDDEN regardless of case, so it is not added a second time.
        Assert.Equal(new[] { "Continuous", "HIDDEN" },
            Linetypes.Choices(db, "hidden").Select(c => c.Title));
    }
}
