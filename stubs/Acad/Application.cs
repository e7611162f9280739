// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.ApplicationServices), written from the
// plug-in's calls: the document manager, documents, system variables and modal dialogs. Not Autodesk
// code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

[assembly: InternalsVisibleTo("HgHost")]

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        static readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        { ["LWDISPLAY"] = (short)0, ["MSLTSCALE"] = (short)1 };
        public static object GetSystemVariable(string name) =>
            Vars.TryGetValue(name, out var v) ? v : throw new ArgumentException("eInvalidInput: " + name);
        public static void SetSystemVariable(string name, object value) => Vars[name] = value;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static Windows.Window MainWindow { get; } = new Windows.Window();
        /// <summary>
        /// Shows the form modally. In the host program the next input line, read while the form is
        /// up, presses Esc on it (closes it as cancelled); a line other than "*cancel*" is then
        /// kept as the next entry.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form formToShow)
        {
            if (Editor.Interactive)
                formToShow.Shown += (o, e) => new System.Threading.Thread(() =>
                {
                    var line = Console.In.ReadLine();
                    formToShow.BeginInvoke((Action)(() =>
                    {
                        if (line != null && line.Trim() != "*cancel*") DocumentManager.MdiActiveDocument?.Editor.Pending.Enqueue(line);
                        if (formToShow.Visible) formToShow.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    }));
                }) { IsBackground = true }.Start();
            return formToShow.ShowDialog();
        }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; }
        public DocumentCollectionEventArgs(Document d) { Document = d; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;
        public event DocumentCollectionEventHandler DocumentActivated;
        public Document MdiActiveDocument
        {
            get => _active;
            set { _active = value; DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value)); }
        }
        /// <summary>Opens a new, empty drawing under the given name and makes it the active one.</summary>
        public Document Add(string name)
        {
            var d = new Document(new Database(true, false), name);
            _docs.Add(d);
            MdiActiveDocument = d;
            return d;
        }
        public int Count => _docs.Count;
        public IEnumerator<Document> GetEnumerator() => _docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public DocumentLock LockDocument() => new DocumentLock();
        /// <summary>
        /// Queues the text as if typed: Ctrl+C characters are dropped, and each space or newline ends
        /// one entry (a command name or a prompt answer).
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var parts = command.Replace("\x03", "").Split(' ', '\n');
            foreach (var p in parts.Take(parts.Length - 1)) Editor.Pending.Enqueue(p);
        }
    }

    public class DocumentLock : IDisposable { public void Dispose() { } }
}
