using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Licensing;
using Obbeto.Civil.Model;
using Obbeto.Civil.Storage;
using PrilaRel.Shared.Licensing;
using Xunit;

namespace Obbeto.Tests;

/// <summary>Test classes that touch the active document or the licence cache run one at a time.</summary>
[CollectionDefinition(TestDrawing.Collection, DisableParallelization = true)]
public sealed class TestDrawingCollection { }

/// <summary>
/// A new drawing of the host stand-in, made the active document: its objects, the answers to its
/// editor's prompts and what the editor wrote.
/// </summary>
public sealed class TestDrawing
{
    public const string Collection = "Drawing";

    private readonly StringWriter _output = new StringWriter();

    /// <summary>Puts a Licensed status into the licence cache, or clears the cache so the real check runs.</summary>
    public TestDrawing(bool licensed = true)
    {
        var type = typeof(LicenseService);
        type.GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, licensed ? new LicenseStatus { State = LicenseState.Licensed, Message = "Тест" } : null);
        type.GetField("_cachedAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.UtcNow);
        Doc = Application.DocumentManager.Add("");
        Doc.Editor.Output = _output;
    }

    public Document Doc { get; }
    public Database Db => Doc.Database;
    public Editor Editor => Doc.Editor;
    /// <summary>Everything the editor wrote so far.</summary>
    public string Output => _output.ToString();

    /// <summary>Appends the entity to model space.</summary>
    public ObjectId Add(Entity e)
    {
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
            var id = space.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            tr.Commit();
            return id;
        }
    }

    public ObjectId AddSurface(string name, IEnumerable<(Point3d, Point3d, Point3d)> triangles) =>
        Add(new TinSurface(name, triangles));

    /// <summary>TIN surface z = f(x, y) over a rectangle split into divisions × divisions cells of two triangles.</summary>
    public ObjectId AddSurface(string name, double x0, double y0, double x1, double y1, Func<double, double, double> z, int divisions = 1)
    {
        Point3d P(int i, int j)
        {
            double x = x0 + (x1 - x0) * i / divisions, y = y0 + (y1 - y0) * j / divisions;
            return new Point3d(x, y, z(x, y));
        }
        var triangles = new List<(Point3d, Point3d, Point3d)>();
        for (int i = 0; i < divisions; i++)
            for (int j = 0; j < divisions; j++)
            {
                triangles.Add((P(i, j), P(i + 1, j), P(i + 1, j + 1)));
                triangles.Add((P(i, j), P(i + 1, j + 1), P(i, j + 1)));
            }
        return AddSurface(name, triangles);
    }

    public ObjectId AddPolyline(params (double X, double Y)[] corners) => Add(Polyline(corners, true));

    public ObjectId AddAlignment(string name, double startingStation, params (double X, double Y)[] path) =>
        Add(new Alignment(name, Polyline(path, false), startingStation));

    private static Polyline Polyline((double X, double Y)[] points, bool closed)
    {
        var pl = new Polyline { Closed = closed };
        for (int i = 0; i < points.Length; i++) pl.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
        return pl;
    }

    public EntityRef Ref(ObjectId id)
    {
        using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
            return CivilData.MakeRef(tr, id);
    }

    /// <summary>Settings of an area cartogram between two surfaces, the rest at their defaults.</summary>
    public CartogramSettings Settings(ObjectId existing, ObjectId proposed, string name = "Картограмма 1") =>
        new CartogramSettings { Name = name, ExistingSurface = Ref(existing), ProposedSurface = Ref(proposed) };

    /// <summary>The live entities the drawing's record lists for the cartogram.</summary>
    public List<Entity> Entities(CartogramSettings s)
    {
        using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
            return DrawingStore.LoadEntityHandles(Db, tr, s.Id).Select(h => CivilData.Resolve(Db, h))
                .Where(id => !id.IsNull).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
    }

    /// <summary>Queues answers to the coming prompts: "x,y" points, hex handles, keywords, "" for Enter, ids.</summary>
    public void Answer(params object[] answers)
    {
        foreach (var a in answers) Editor.Answers.Enqueue(a);
    }

    /// <summary>Runs a command as typed and returns what it wrote.</summary>
    public string Run(string command)
    {
        int start = _output.GetStringBuilder().Length;
        Doc.SendStringToExecute(command, true, false, false);
        return Output.Substring(start);
    }
}
