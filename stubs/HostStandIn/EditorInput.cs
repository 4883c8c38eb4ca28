// Stands in for the host CAD API (Autodesk.AutoCAD.EditorInput): an editor whose prompts take their answers from
// a queue (then from Input, if set) and whose messages go to Output. Answers are strings as typed ("x,y[,z]",
// hex handles, keywords, "" for Enter, "ALL" at a selection), Point3d, ObjectId, ObjectIds, or a PromptStatus
// such as Cancel. No answer left means Esc.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Cancel, Error, Keyword, None, OK }

    public sealed class KeywordCollection : List<string>
    {
        internal string Match(string text) =>
            this.FirstOrDefault(k => string.Equals(k, text, StringComparison.OrdinalIgnoreCase))
            ?? this.FirstOrDefault(k => k.StartsWith(text, StringComparison.OrdinalIgnoreCase));
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool Exact)> _allowed = new List<(Type, bool)>();
        private string _reject = "\nОбъект недопустимого типа.";

        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) => _reject = message;
        /// <summary>
        /// Unlike AutoCAD, which throws when AddAllowedClass comes before SetRejectMessage, this
        /// stub needs no reject message first and falls back to a default one.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add((type, exactMatch));

        internal string Reject(DBObject o) =>
            _allowed.Count == 0 || _allowed.Any(a => a.Exact ? o.GetType() == a.Type : a.Type.IsInstanceOfType(o)) ? null : _reject;
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nВыберите объекты: ";
    }

    public sealed class SelectionFilter
    {
        private readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] value) { _values = value; }

        /// <summary>Object type names (0) and extended data applications (1001), all conditions at once.</summary>
        internal bool Accepts(Entity e)
        {
            foreach (var v in _values)
            {
                var names = ((string)v.Value).Split(',').Select(n => n.Trim());
                bool Any(Func<string, bool> test) => names.Any(test);
                switch (v.TypeCode)
                {
                    case (int)DxfCode.Start: if (!Any(n => Like(e.DxfName, n))) return false; break;
                    case (int)DxfCode.ExtendedDataRegAppName:
                        if (!Any(n => n == "*" ? e.XData != null : e.GetXDataForApplication(n) != null)) return false;
                        break;
                    // Only object-type (0) and application-name (1001) conditions are known here,
                    // with no operators or other group codes; AutoCAD's filter takes many more.
                    default: throw new NotSupportedException("Заместитель не знает фильтра с кодом " + v.TypeCode);
                }
            }
            return true;
        }

        private static bool Like(string text, string pattern) =>
            Regex.IsMatch(text ?? "", "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = "") { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default, string text = "") : base(status, text) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default) : base(status) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value = null) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        private readonly Document _document;
        internal Editor(Document document) { _document = document; }

        /// <summary>Answers to the coming prompts, in order.</summary>
        public Queue<object> Answers { get; } = new Queue<object>();
        /// <summary>Where answers are read, one a line, once the queue is empty (none by default).</summary>
        public TextReader Input { get; set; }
        /// <summary>Where messages and prompts go.</summary>
        public TextWriter Output { get; set; } = Console.Out;

        /// <summary>
        /// Fixed to the identity with no setter in this stub; AutoCAD reports the current UCS and
        /// lets callers set it.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem { get; } = Matrix3d.Identity;

        public void WriteMessage(string message, params object[] parameter) =>
            Output.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>
        /// Both do nothing in this stub; in AutoCAD Regen regenerates the drawing and UpdateScreen
        /// refreshes the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }

        internal object NextAnswer(string prompt)
        {
            Output.Write(prompt);
            if (Answers.Count == 0) return Input?.ReadLine();
            var answer = Answers.Dequeue();
            Output.Write(answer is ObjectId[] ids ? string.Join(" ", ids) : answer);
            return answer;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                switch (NextAnswer(options.Message))
                {
                    case null: return new PromptPointResult(PromptStatus.Cancel);
                    case PromptStatus status: return new PromptPointResult(status);
                    case Point3d p: return new PromptPointResult(PromptStatus.OK, p);
                    case object answer:
                        var text = answer.ToString().Trim();
                        if (text.Length == 0) { if (options.AllowNone) return new PromptPointResult(PromptStatus.None); continue; }
                        var keyword = options.Keywords.Match(text);
                        if (keyword != null) return new PromptPointResult(PromptStatus.Keyword, default, keyword);
                        // Only absolute "x,y" or "x,y,z" entry is parsed here; AutoCAD also takes
                        // relative and polar input such as @dx,dy or distance<angle.
                        var parts = text.Split(',');
                        var values = parts.Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null).ToList();
                        if ((parts.Length == 2 || parts.Length == 3) && values.All(v => v.HasValue))
                            return new PromptPointResult(PromptStatus.OK, new Point3d(values[0].Value, values[1].Value, parts.Length == 3 ? values[2].Value : 0));
                        WriteMessage("\nТочка задана неверно.");
                        break;
                }
            }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var answer = NextAnswer(options.Message);
                if (answer == null) return new PromptEntityResult(PromptStatus.Cancel);
                if (answer is PromptStatus status) return new PromptEntityResult(status);
                if (answer is string s && s.Trim().Length == 0)
                {
                    if (options.AllowNone) return new PromptEntityResult(PromptStatus.None);
                    continue;
                }
                var id = answer is ObjectId oid ? oid : Resolve(answer.ToString());
                if (id.IsNull || id.IsErased || !(id.Object is Entity))
                {
                    WriteMessage("\nОбъект не найден.");
                    continue;
                }
                var reject = options.Reject(id.Object);
                if (reject == null) return new PromptEntityResult(PromptStatus.OK, id);
                WriteMessage(reject);
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            IEnumerable<ObjectId> picked;
            switch (NextAnswer(options.MessageForAdding))
            {
                case null: return new PromptSelectionResult(PromptStatus.Cancel);
                case PromptStatus status: return new PromptSelectionResult(status);
                case ObjectId id: picked = new[] { id }; break;
                case IEnumerable<ObjectId> ids: picked = ids; break;
                case object answer:
                    var text = answer.ToString().Trim();
                    var space = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(_document.Database).Object;
                    picked = text.Equals("ALL", StringComparison.OrdinalIgnoreCase) || text.Equals("_ALL", StringComparison.OrdinalIgnoreCase)
                        ? space.ToList()
                        : text.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Resolve);
                    break;
            }
            var chosen = picked.Where(i => !i.IsNull && !i.IsErased && i.Object is Entity e && (filter == null || filter.Accepts(e)))
                .Distinct().ToArray();
            return chosen.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(chosen));
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var answer = NextAnswer(options.Message);
                if (answer == null) return new PromptResult(PromptStatus.Cancel);
                if (answer is PromptStatus status) return new PromptResult(status);
                var text = answer.ToString().Trim();
                if (text.Length == 0 && options.AllowNone) return new PromptResult(PromptStatus.None);
                var keyword = text.Length == 0 ? null : options.Keywords.Match(text);
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
                WriteMessage("\nНедопустимый ключ.");
            }
        }

        private ObjectId Resolve(string handle)
        {
            try { return _document.Database.TryGetObjectId(new Handle(Convert.ToInt64(handle.Trim(), 16)), out var id) ? id : ObjectId.Null; }
            catch (FormatException) { return ObjectId.Null; }
            catch (OverflowException) { return ObjectId.Null; }
            catch (ArgumentException) { return ObjectId.Null; }
        }
    }
}
