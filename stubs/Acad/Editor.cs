// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.EditorInput), written from the plug-in's
// calls. Messages go to standard output; prompt answers come from text queued by
// SendStringToExecute, then (in the host program) from standard input: one line an answer, a blank
// line is Enter, "*cancel*" or the end of input is Esc, entities are named by handle, points as
// "x,y". Views are kept, not drawn. Not Autodesk code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Cancel = -5002, None = 5000, Error = -5001, Keyword = -5005, OK = 5100 }

    public class KeywordCollection : List<string>
    {
        public string Default { get; set; }
        public new void Add(string globalName) => base.Add(globalName);
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public bool AppendKeywordsToMessage { get; set; } = true;
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }
    public class PromptStringOptions : PromptOptions { public PromptStringOptions(string message) : base(message) { } public bool AllowSpaces { get; set; } }
    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        { foreach (var k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k); }
    }
    public class PromptEntityOptions : PromptOptions { public PromptEntityOptions(string message) : base(message) { } }
    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        /// <summary>
        /// UseBasePoint and BasePoint are stored but never read here, whereas AutoCAD draws a
        /// rubber-band line from the base point.
        /// </summary>
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }
    public class PromptSelectionOptions { public string MessageForAdding { get; set; } }

    public class PromptResult
    {
        internal PromptResult(PromptStatus s, string r) { Status = s; StringResult = r; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, string r, ObjectId id) : base(s, r) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }
    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, string r, Point3d p) : base(s, r) { Value = p; }
        public Point3d Value { get; }
    }
    public class SelectionSet
    {
        readonly ObjectId[] _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToArray(); }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => _ids.ToArray();
    }
    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }
    public class SelectionFilter
    {
        internal readonly TypedValue[] Values;
        public SelectionFilter(TypedValue[] values) { Values = values; }
    }

    public class Editor
    {
        readonly Document _doc;
        ViewTableRecord _view = new ViewTableRecord();
        internal Editor(Document doc) { _doc = doc; }
        public Document Document => _doc;

        /// <summary>Answers queued by SendStringToExecute; read before standard input.</summary>
        internal readonly Queue<string> Pending = new Queue<string>();
        /// <summary>Set by the host program: when nothing is queued, answers are read from standard input.</summary>
        internal static bool Interactive;

        /// <summary>The next entry typed; null for Esc.</summary>
        internal string Next(string prompt)
        {
            // The message is printed exactly as given and keywords are never appended, although
            // AutoCAD appends them when AppendKeywordsToMessage is true.
            Console.Out.Write(prompt);
            string s = Pending.Count > 0 ? Pending.Dequeue() : Interactive ? Console.In.ReadLine() : null;
            if (s == null || s.Trim() == "*cancel*") { Console.Out.Write(" *取消*"); return null; }
            Console.Out.Write(" " + s);
            return s.Trim();
        }

        public void WriteMessage(string message) => Console.Out.Write(message);
        public void WriteMessage(string message, params object[] args) => Console.Out.Write(string.Format(message, args));
        /// <summary>
        /// Both do nothing here, while AutoCAD regenerates and redraws the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public ViewTableRecord GetCurrentView() => _view.Copy();
        public void SetCurrentView(ViewTableRecord v) => _view = v.Copy();

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            var s = Next(o.Message);
            if (s == null) return new PromptResult(PromptStatus.Cancel, null);
            return new PromptResult(PromptStatus.OK, o.AllowSpaces ? s : s.Split(' ')[0]);
        }

        /// <summary>
        /// Only a full keyword name matches, ignoring case; AutoCAD also accepts the keyword's
        /// capitalized abbreviation.
        /// </summary>
        string Keyword(PromptOptions o, string s) => o.Keywords.FirstOrDefault(k => k.Equals(s, StringComparison.OrdinalIgnoreCase));

        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                var s = Next(o.Message);
                if (s == null) return new PromptResult(PromptStatus.Cancel, null);
                if (s == "")
                {
                    if (o.Keywords.Default != null) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None, null);
                }
                var k = Keyword(o, s);
                if (k != null) return new PromptResult(PromptStatus.OK, k);
                WriteMessage("\n无效的选项关键字。");
            }
        }

        ObjectId? Find(string handle)
        {
            if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)) return null;
            var db = _doc.Database;
            return db.Objects.TryGetValue(h, out var o) && o is Entity && !o.IsErased ? o.ObjectId : (ObjectId?)null;
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var s = Next(o.Message);
                if (s == null) return new PromptEntityResult(PromptStatus.Cancel, null, ObjectId.Null);
                if (s == "") return new PromptEntityResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, null, ObjectId.Null);
                var k = Keyword(o, s);
                if (k != null) return new PromptEntityResult(PromptStatus.Keyword, k, ObjectId.Null);
                var id = Find(s);
                if (id != null) return new PromptEntityResult(PromptStatus.OK, null, id.Value);
                WriteMessage("\n未选中对象。");
            }
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            while (true)
            {
                var s = Next(o.Message);
                if (s == null) return new PromptPointResult(PromptStatus.Cancel, null, Point3d.Origin);
                if (s == "") return new PromptPointResult(PromptStatus.None, null, Point3d.Origin);
                var v = s.Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
                if (v.Length >= 2 && v.Length <= 3 && !v.Any(double.IsNaN))
                    return new PromptPointResult(PromptStatus.OK, null, new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0));
                var k = Keyword(o, s);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, k, Point3d.Origin);
                WriteMessage("\n需要点或选项关键字。");
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        /// <summary>Handles separated by spaces or commas; a DXF type filter (code 0) is applied.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
        {
            var s = Next(o.MessageForAdding ?? "\n选择对象：");
            if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var types = filter?.Values.Where(v => v.TypeCode == 0).SelectMany(v => ((string)v.Value).Split(',')).ToList();
            var ids = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Find).Where(i => i != null).Select(i => i.Value)
                .Where(i => types == null || types.Contains(((Entity)_doc.Database.Objects[i.H]).DxfName, StringComparer.OrdinalIgnoreCase)).Distinct().ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>Model-space entities whose outline crosses the fence.</summary>
        public PromptSelectionResult SelectFence(Point3dCollection fence)
        {
            // Every model-space entity is tested, whether or not it is in the current view,
            // whereas AutoCAD's fence selection sees only what is on screen.
            var db = _doc.Database; var ids = new List<ObjectId>();
            var ms = (BlockTableRecord)db.Objects[SymbolUtilityServices.GetBlockModelSpaceId(db).H];
            foreach (var id in ms)
            {
                var e = (Entity)db.Objects[id.H];
                var o = e.Outline(); if (e.ClosedOutline && o.Count > 2) o = o.Concat(new[] { o[0] }).ToList();
                bool hit = false;
                for (int i = 0; i + 1 < fence.Count && !hit; i++)
                    for (int j = 0; j + 1 < o.Count && !hit; j++) hit = Cross(fence[i], fence[i + 1], o[j], o[j + 1]);
                if (hit) ids.Add(id);
            }
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        static bool Cross(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double o(Point3d p, Point3d q, Point3d r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            double d1 = o(a, b, c), d2 = o(a, b, d), d3 = o(c, d, a), d4 = o(c, d, b);
            return d1 * d2 <= 0 && d3 * d4 <= 0 && !(d1 == 0 && d2 == 0 && d3 == 0 && d4 == 0);
        }
    }
}
