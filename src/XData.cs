/*
 * Keeps an entity's number, role, lock flag and diameter as extended data under the JIEHU
 * application name. EnsureApp must register that name before Set writes. Get reads the values by
 * position, where slot 0 is the application name.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    /// <summary>实体上的扩展数据：归属编号、角色、锁定、管径。</summary>
    public class Tag
    {
        public string Hh;          // 归属编号
        public Role Role;
        public bool Locked;        // 人工确认过的
        public int Dn;             // 管径，0 = 未指定
    }

    public static class XD
    {
        public const string App = "JIEHU";

        public static void EnsureApp(Database db, Transaction tr)
        {
            var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(App)) return;
            t.UpgradeOpen();
            var r = new RegAppTableRecord { Name = App };
            t.Add(r); tr.AddNewlyCreatedDBObject(r, true);
        }

        public static Tag Get(Entity e)
        {
            using (var rb = e.GetXDataForApplication(App))
            {
                if (rb == null) return null;
                var v = rb.AsArray();
                // Fewer than four values gives no tag. A fifth value is optional, so four-value
                // data reads as diameter 0. Any conversion failure gives null.
                if (v.Length < 4) return null;
                try
                {
                    return new Tag
                    {
                        Hh = (string)v[1].Value,
                        Role = (Role)Convert.ToInt32(v[2].Value),
                        Locked = Convert.ToInt32(v[3].Value) != 0,
                        Dn = v.Length > 4 ? Convert.ToInt32(v[4].Value) : 0,
                    };
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Replaces this application's data on the entity, storing role, lock flag and diameter as
        /// shorts.
        /// </summary>
        public static void Set(Entity e, Tag t) =>
            e.XData = new ResultBuffer(
                new TypedValue(1001, App),
                new TypedValue(1000, t.Hh ?? ""),
                new TypedValue(1070, (short)t.Role),
                new TypedValue(1070, (short)(t.Locked ? 1 : 0)),
                new TypedValue(1070, (short)t.Dn));

        public static void Clear(Entity e)
        {
            using (var rb = e.GetXDataForApplication(App)) if (rb == null) return;
            // Writing only the application name removes its data. Entities that have no such data
            // are left alone.
            e.XData = new ResultBuffer(new TypedValue(1001, App));
        }

        /// <summary>
        /// Opens the entity for write even if it has been erased.
        /// </summary>
        public static Entity OpenW(Transaction tr, ObjectId id) =>
            (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
    }
}
