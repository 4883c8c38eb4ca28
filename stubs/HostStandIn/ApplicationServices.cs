// Stands in for the host CAD API (Autodesk.AutoCAD.ApplicationServices): application, documents, system variables
// and command dispatch. A host creates drawings with Application.DocumentManager.Add and runs commands with
// Document.SendStringToExecute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// Only these three system variables exist here, so GetSystemVariable throws for any other
        /// name and SetSystemVariable accepts any name it is given, while the host knows a fixed
        /// and much larger set.
        /// </summary>
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["DIMBLK"] = "", ["MSLTSCALE"] = (short)1, ["COLORTHEME"] = (short)0,
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        /// <summary>Raised when a command has finished and the host waits for input.</summary>
        public static event EventHandler Idle;

        public static object GetSystemVariable(string name) =>
            Variables.TryGetValue(name, out var v) ? v : throw new Runtime.Exception(ErrorStatus.InvalidInput, "Нет системной переменной " + name);

        /// <summary>Sets a variable; naming an arrowhead in DIMBLK creates its block in the active drawing, as the host does.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            if (string.Equals(name, "DIMBLK", StringComparison.OrdinalIgnoreCase) && value is string block && block.Length > 0 && block != ".")
            {
                var db = DocumentManager.MdiActiveDocument?.Database ?? HostApplicationServices.WorkingDatabase;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    if (!table.Has(block))
                    {
                        // The arrowhead block made here is an empty record, unlike the host's,
                        // whose block holds the arrowhead geometry.
                        var record = new BlockTableRecord { Name = block };
                        table.Add(record);
                        tr.AddNewlyCreatedDBObject(record, true);
                    }
                    tr.Commit();
                }
            }
            Variables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application as <see cref="Core.Application"/>.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public sealed class DocumentDestroyedEventArgs : EventArgs { }

    public sealed class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> _documents = new List<Document>();
        private Document _active;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentDestroyedEventHandler DocumentDestroyed;

        public int Count => _documents.Count;

        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                _active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        /// <summary>Opens a new empty drawing and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            // The template file name is ignored here, unlike the host, which builds the new
            // drawing from that template.
            var doc = new Document(new Database(true, false), "Drawing" + (_documents.Count + 1) + ".dwg");
            _documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            _documents.Remove(doc);
            if (_active == doc) MdiActiveDocument = _documents.LastOrDefault();
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs());
        }

        public Document GetDocument(Database db) => _documents.FirstOrDefault(d => d.Database == db);

        /// <summary>Runs the callback at once, as a command would; then the host goes idle.</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data)
        {
            var task = callback(data);
            Core.Application.RaiseIdle();
            return task;
        }

        public IEnumerator<Document> GetEnumerator() => _documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// Locking does nothing here, whereas the host's lock keeps other access out of the
        /// document until it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Document
    {
        private readonly Dictionary<Type, object> _commandObjects = new Dictionary<Type, object>();

        internal Document(Database db, string name)
        {
            Database = db; Name = name; Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }

        public DocumentLock LockDocument() => new DocumentLock();

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);

        /// <summary>
        /// Runs a command of a loaded assembly (a method marked with CommandMethod) at once. The words after the
        /// command name answer its prompts first; a space or line break ends each answer, as typed input does.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate and wrapUpInactiveDoc flags are ignored, and the command runs before
            // this call returns; the host queues it to run after the current command, so a
            // command's exception reaches the caller here but not there.
            var text = command.TrimStart();
            int cut = text.IndexOfAny(new[] { ' ', '\n', '\r' });
            var name = (cut < 0 ? text : text.Substring(0, cut)).TrimStart('_', '.');
            if (cut >= 0)
            {
                var words = text.Substring(cut + 1).Split(' ', '\n', '\r').ToList();
                if (words.Count > 0 && words[words.Count - 1].Length == 0) words.RemoveAt(words.Count - 1);
                var rest = Editor.Answers.ToArray();
                Editor.Answers.Clear();
                foreach (var w in words.Cast<object>().Concat(rest)) Editor.Answers.Enqueue(w);
            }
            if (echoCommand) Editor.WriteMessage("\nКоманда: " + name);
            var method = FindCommand(name);
            if (method == null)
            {
                Editor.WriteMessage("\nНеизвестная команда «" + name + "».");
                return;
            }
            object target = null;
            if (!method.IsStatic && !_commandObjects.TryGetValue(method.DeclaringType, out target))
                _commandObjects[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
            try { method.Invoke(target, null); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
            finally { Core.Application.RaiseIdle(); }
        }

        private static MethodInfo FindCommand(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    // Members whose types cannot load here (WPF under Mono) are skipped.
                    try
                    {
                        foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                            try
                            {
                                if (m.GetCustomAttributes(typeof(CommandMethodAttribute), false).Cast<CommandMethodAttribute>()
                                    .Any(a => string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)))
                                    return m;
                            }
                            catch (System.Exception) { }
                    }
                    catch (System.Exception) { }
                }
            }
            return null;
        }
    }
}
