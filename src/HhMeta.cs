/*
 * Keeps per-number summary records and loose strings in the drawing's named objects dictionary
 * under a JIEHU dictionary, with the records in an HH subdictionary keyed by number. HhMeta writes
 * its fields as an ordered value list and reads them back by position, so ToXrecord and From must
 * keep the same order. Nod creates dictionaries only when writing, so loads on a fresh drawing
 * return empty results.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace JieHu
{
    /// <summary>编号汇总表的一行，以及写在图里的每条编号的口径。</summary>
    public class HhMeta
    {
        public string Id, Name = "";
        public HhStatus Status;
        public bool HasXl;
        public double Xl110, Xl160;
        public int XlRow = -1;
        public bool XlDup;
        public string Decision = "", Note = "";

        /// <summary>
        /// Writes nine values in a fixed order. Booleans become 0 or 1 shorts, and null strings
        /// become empty strings.
        /// </summary>
        public Xrecord ToXrecord()
        {
            var x = new Xrecord();
            x.Data = new ResultBuffer(
                new TypedValue(1, Name ?? ""),
                new TypedValue(70, (short)Status),
                new TypedValue(70, (short)(HasXl ? 1 : 0)),
                new TypedValue(40, Xl110), new TypedValue(40, Xl160),
                new TypedValue(90, XlRow),
                new TypedValue(70, (short)(XlDup ? 1 : 0)),
                new TypedValue(1, Decision ?? ""), new TypedValue(1, Note ?? ""));
            return x;
        }

        /// <summary>
        /// Reads the values by the positions that ToXrecord uses. If a read throws, fields already
        /// read keep their values and the rest keep their defaults, so a short or mistyped record
        /// still gives a meta with this id.
        /// </summary>
        public static HhMeta From(string id, Xrecord x)
        {
            var m = new HhMeta { Id = id };
            try
            {
                var v = x.Data.AsArray();
                m.Name = (string)v[0].Value;
                m.Status = (HhStatus)Convert.ToInt32(v[1].Value);
                m.HasXl = Convert.ToInt32(v[2].Value) != 0;
                m.Xl110 = Convert.ToDouble(v[3].Value); m.Xl160 = Convert.ToDouble(v[4].Value);
                m.XlRow = Convert.ToInt32(v[5].Value);
                m.XlDup = Convert.ToInt32(v[6].Value) != 0;
                m.Decision = (string)v[7].Value; m.Note = (string)v[8].Value;
            }
            catch { }
            return m;
        }
    }

    /// <summary>NOD 字典：随图走的配置和口径。</summary>
    public static class Nod
    {
        private const string Root = "JIEHU";

        /// <summary>
        /// In read mode, a missing key gives null and nothing is created. In write mode, the parent
        /// is upgraded if needed, and a new dictionary is added and registered with the
        /// transaction.
        /// </summary>
        private static DBDictionary Sub(Transaction tr, DBDictionary parent, string key, bool write)
        {
            if (parent.Contains(key)) return (DBDictionary)tr.GetObject(parent.GetAt(key), write ? OpenMode.ForWrite : OpenMode.ForRead);
            if (!write) return null;
            if (!parent.IsWriteEnabled) parent.UpgradeOpen();
            var d = new DBDictionary();
            parent.SetAt(key, d); tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        private static DBDictionary RootDict(Transaction tr, Database db, bool write)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            return Sub(tr, nod, Root, write);
        }

        public static Dictionary<string, HhMeta> LoadMeta(Transaction tr, Database db)
        {
            var m = new Dictionary<string, HhMeta>();
            // A missing dictionary means nothing was saved, so the empty map is returned. Entries
            // that are not Xrecords are skipped.
            var root = RootDict(tr, db, false); if (root == null) return m;
            var d = Sub(tr, root, "HH", false); if (d == null) return m;
            foreach (DBDictionaryEntry e in d)
                if (tr.GetObject(e.Value, OpenMode.ForRead) is Xrecord x) m[e.Key] = HhMeta.From(e.Key, x);
            return m;
        }

        public static void SaveMeta(Transaction tr, Database db, HhMeta m)
        {
            var root = RootDict(tr, db, true);
            var sub = Sub(tr, root, "HH", true);
            // An existing record has its data replaced in place, so its object id stays the same.
            if (sub.Contains(m.Id))
                ((Xrecord)tr.GetObject(sub.GetAt(m.Id), OpenMode.ForWrite)).Data = m.ToXrecord().Data;
            else { var x = m.ToXrecord(); sub.SetAt(m.Id, x); tr.AddNewlyCreatedDBObject(x, true); }
        }

        public static string GetString(Transaction tr, Database db, string key)
        {
            var root = RootDict(tr, db, false); if (root == null || !root.Contains(key)) return null;
            var x = tr.GetObject(root.GetAt(key), OpenMode.ForRead) as Xrecord;
            if (x?.Data == null) return null;
            var sb = new System.Text.StringBuilder();
            // Joins every string value, which undoes the chunking in SetString. Values that are
            // not strings add nothing.
            foreach (TypedValue v in x.Data) sb.Append(v.Value as string);
            return sb.ToString();
        }

        public static void SetString(Transaction tr, Database db, string key, string value)
        {
            var root = RootDict(tr, db, true);
            var rb = new ResultBuffer();
            // Splits the value into pieces of at most 250 characters, one string group each. For
            // example, 600 characters are stored as 250, 250 and 100.
            for (int i = 0; i < value.Length; i += 250) rb.Add(new TypedValue(1, value.Substring(i, Math.Min(250, value.Length - i))));
            if (root.Contains(key))
                ((Xrecord)tr.GetObject(root.GetAt(key), OpenMode.ForWrite)).Data = rb;
            else { var x = new Xrecord { Data = rb }; root.SetAt(key, x); tr.AddNewlyCreatedDBObject(x, true); }
        }
    }
}
