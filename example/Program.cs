/*
 * Console host that builds a drawing from a text description, loads the plug-in and runs commands
 * read line by line. Main creates a document from acadiso.dwt, then Open parses records and, in
 * one transaction, appends surfaces, polylines and alignments to model space while collecting
 * cartogram definitions that refer to them by name. Those definitions are saved through
 * CartogramService before PluginApp initializes. Standard input then supplies both commands and
 * answers to their prompts. Exit code 2 means a wrong argument count, 1 an unreadable drawing
 * file, 0 end of input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Obbeto.Civil;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Model;
using Obbeto.Civil.Services;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Obbeto.Example;

/// <summary>
/// Консольный хост: открывает чертёж из текстового файла, загружает плагин и выполняет команды,
/// введённые построчно; запросы команд отвечаются следующими строками (пустая строка — Enter).
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // The host's console is Unicode whatever the locale; set before the Editor takes Console.Out.
        Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Запуск: mono Example.exe <файл чертежа>");
            return 2;
        }
        var doc = AcAp.DocumentManager.Add("acadiso.dwt");
        // Only I/O, format and index errors are reported here, e.g. a cartogram with fewer than
        // two '|' parts or a surface point with fewer than three coordinates; other exceptions end
        // the program.
        try
        {
            // Definitions are saved as the palette saves them, so the drawing opens with them.
            foreach (var s in Open(doc, args[0]))
                CartogramService.Save(doc, s);
        }
        catch (Exception ex) when (ex is IOException || ex is FormatException || ex is IndexOutOfRangeException)
        {
            Console.Error.WriteLine($"Чертёж «{args[0]}» не прочитан: {ex.Message}");
            return 1;
        }
        // The plug-in starts after the cartograms are saved, so it finds them in the drawing.
        new PluginApp().Initialize();

        var ed = doc.Editor;
        // The Editor reads from the same console, so lines after a command answer its prompts
        // instead of reaching this loop.
        ed.Input = Console.In;
        // Piped commands are echoed, typed ones get a prompt.
        bool echo = Console.IsInputRedirected;
        while (true)
        {
            if (!echo)
                ed.WriteMessage("\nКоманда: ");
            var line = Console.ReadLine();
            // A null line is end of input and ends the session with code 0.
            if (line == null)
                break;
            // Blank lines are skipped only between commands; a blank answer to a prompt is read by
            // the Editor as Enter.
            if (line.Trim().Length == 0)
                continue;
            // As the host does, a failing command is reported and the session goes on.
            try { doc.SendStringToExecute(line, true, false, echo); }
            catch (Exception ex) { ed.WriteMessage($"\nОшибка в команде: {ex.GetType().Name}: {ex.Message}"); }
        }
        ed.WriteMessage("\n");
        return 0;
    }

    /// <summary>
    /// Записи вида «вид имя: данные»; строка с отступом продолжает предыдущую, # — комментарий.
    /// Поверхности, полилинии и трассы попадают в пространство модели, картограммы возвращаются.
    /// </summary>
    private static List<CartogramSettings> Open(Document doc, string path)
    {
        var records = new List<string>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Split('#')[0];
            if (line.Trim().Length == 0)
                continue;
            // An indented line continues the previous record with one space; an indented first
            // line starts its own record.
            if (char.IsWhiteSpace(line[0]) && records.Count > 0)
                records[records.Count - 1] += " " + line.Trim();
            else
                records.Add(line.Trim());
        }
        var db = doc.Database;
        var ids = new Dictionary<string, ObjectId>();
        var cartograms = new List<CartogramSettings>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var record in records)
            {
                int blank = record.IndexOf(' '), colon = record.IndexOf(':');
                // A missing colon gives -1, which is also below blank. Example "surface EG: ..."
                // has blank 7 and colon 10.
                if (blank < 0 || colon < blank)
                    throw new FormatException($"запись «{record}» не вида «вид имя: данные»");
                var kind = record.Substring(0, blank);
                var name = record.Substring(blank + 1, colon - blank - 1).Trim();
                var data = record.Substring(colon + 1);
                // Cartogram records resolve names only against objects already created, so
                // referenced objects must come earlier in the file.
                if (kind == "cartogram")
                {
                    cartograms.Add(Definition(tr, ids, name, data));
                    continue;
                }
                // Points are separated by spaces and their coordinates by commas, parsed with the
                // invariant culture.
                var points = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
                Entity entity;
                switch (kind)
                {
                    case "surface":
                        Point3d P(int i) => new Point3d(points[i][0], points[i][1], points[i][2]);
                        // Each consecutive three points form one triangle; integer division drops
                        // one or two leftover points.
                        entity = new TinSurface(name, Enumerable.Range(0, points.Length / 3).Select(t => (P(3 * t), P(3 * t + 1), P(3 * t + 2))));
                        break;
                    case "polyline":
                        entity = Polyline(points, true);
                        break;
                    case "alignment":
                        entity = new Alignment(name, Polyline(points, false), 0);
                        break;
                    default:
                        throw new FormatException($"неизвестный вид объекта «{kind}»");
                }
                // A repeated name overwrites the earlier id, so later references reach the later
                // object.
                ids[name] = space.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
            }
            tr.Commit();
        }
        return cartograms;
    }

    private static Polyline Polyline(double[][] points, bool closed)
    {
        var polyline = new Polyline { Closed = closed };
        foreach (var p in points)
            polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(p[0], p[1]), p.Length > 2 ? p[2] : 0, 0, 0);
        return polyline;
    }

    /// <summary>«сущ. поверхность | проектная [| полилинии границы или трасса через запятую]».</summary>
    private static CartogramSettings Definition(Transaction tr, Dictionary<string, ObjectId> ids, string name, string data)
    {
        // Names are trimmed before lookup; an unknown name throws FormatException, which Main
        // reports.
        EntityRef Ref(string objectName) => ids.TryGetValue(objectName.Trim(), out var id)
            ? CivilData.MakeRef(tr, id)
            : throw new FormatException($"картограмма «{name}» ссылается на отсутствующий объект «{objectName.Trim()}»");
        var parts = data.Split('|');
        var s = new CartogramSettings { Name = name, ExistingSurface = Ref(parts[0]), ProposedSurface = Ref(parts[1]) };
        foreach (var objectName in parts.Skip(2).SelectMany(p => p.Split(',')))
        {
            var r = Ref(objectName);
            // Each alignment makes the cartogram linear and becomes its axis, the last one listed
            // winning; any other object becomes an outer boundary polyline.
            if (tr.GetObject(ids[objectName.Trim()], OpenMode.ForRead) is Alignment)
            {
                s.Type = CartogramType.Linear;
                s.Axis = r;
            }
            else
            {
                s.Boundary = BoundaryMode.Polylines;
                s.OuterBoundaries.Add(r);
            }
        }
        return s;
    }
}
