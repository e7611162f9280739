/*
 * Builds throwaway drawings for the tests. Each Drawing deletes the saved settings file and opens
 * a fresh document, which DocumentCollection.Add makes the active one. The entity helpers each
 * commit their own transaction into model space, so a later World.Collect sees them at once. House
 * and Main compose these helpers into a household, whose pieces meet end to end, and a main with
 * numbered manholes. TagOf, SetTag and Ledger read or write per-entity tags and household metadata
 * in the same committed way.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JieHu.Tests
{
    /// <summary>Builds drawings in the AutoCAD stand-in, on the default layers of JhSettings.</summary>
    public class Drawing
    {
        public readonly Document Doc;
        public Database Db => Doc.Database;

        public Drawing()
        {
            Plugin.HasUi = false;
            // Each drawing starts from the built-in settings, not from one a previous test saved.
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HuGuanTong", "settings.xml");
            if (File.Exists(local)) File.Delete(local);
            // The Guid makes every document name distinct, and the new document replaces the
            // previous one as MdiActiveDocument.
            Doc = Application.DocumentManager.Add("t" + Guid.NewGuid().ToString("N") + ".dwg");
        }

        public Session Session => Session.Of(Doc);

        public ObjectId Add(Entity e, string layer, short aci = 256)
        {
            e.Layer = layer;
            // The default 256 leaves the entity's colour as created. Any other value sets an ACI
            // colour, which World.Key returns as the bare index.
            if (aci != 256) e.Color = Color.FromColorIndex(ColorMethod.ByAci, aci);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
                var id = ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>Text centred at (x, y), as the stand-in measures its box.</summary>
        public ObjectId Text(string layer, string s, double x, double y, double h = 1.5, short aci = 256, double rot = 0)
        {
            var t = new DBText { TextString = s, Height = h };
            // Width is measured unrotated, before Rotation is set.
            double w = t.GeometricExtents.MaxPoint.X - t.GeometricExtents.MinPoint.X;
            t.Rotation = rot;
            // The half-width/half-height offset is rotated by rot and subtracted, putting the box
            // centre at (x, y). With rot 0, w = 6, h = 1.5 and centre (15, 5.2), Position is (12,
            // 4.45).
            t.Position = new Point3d(x - (w / 2 * Math.Cos(rot) - h / 2 * Math.Sin(rot)), y - (w / 2 * Math.Sin(rot) + h / 2 * Math.Cos(rot)), 0);
            return Add(t, layer, aci);
        }

        public void Erase(ObjectId id)
        {
            using (var tr = Db.TransactionManager.StartTransaction()) { tr.GetObject(id, OpenMode.ForWrite).Erase(); tr.Commit(); }
        }

        public ObjectId Pline(string layer, bool closed, short aci, params double[] xy)
        {
            var p = new Polyline { Closed = closed };
            // Values are read in x,y pairs; a trailing odd value is dropped by the integer
            // division.
            for (int i = 0; i < xy.Length / 2; i++) p.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return Add(p, layer, aci);
        }

        public ObjectId Rect(string layer, double x0, double y0, double x1, double y1) => Pline(layer, true, 256, x0, y0, x1, y0, x1, y1, x0, y1);

        public ObjectId Circle(string layer, double x, double y, double r) => Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, r), layer);

        public string PipeL = "de160连接管", NameL = "新化粪池", HouseL = "JMD", SepticL = "新化粪池", WellL = "315井";

        /// <summary>
        /// One household at height y: a 10×8 house with its name, a DN110 pipe (colour 4) to a 2×2
        /// septic tank, a DN160 pipe (colour 3) on to x = 40 with a well at its end, and labels.
        /// </summary>
        public Household House(string name, double y, double l110 = 10, double l160 = 18)
        {
            var h = new Household();
            h.House = Rect(HouseL, 0, y, 10, y + 8);
            // The name point (5, y+4) lies inside the 10×8 rectangle, so World.Link gives it this
            // house.
            h.Name = Text(NameL, name, 5, y + 4);
            h.Pipe110 = Pline(PipeL, false, 4, 10, y + 4, 20, y + 4);
            // Under ParseLabel's fallback, "DN110-10" yields DN 110 (first number) and length 10
            // (last number).
            h.Label110 = Text(PipeL, "DN110-" + World.Fmt(l110), 15, y + 5.2);
            // The septic spans x 20..22, so both pipe ends at x = 20 and x = 22 lie on its
            // outline.
            h.Septic = Rect(SepticL, 20, y + 3, 22, y + 5);
            h.Pipe160 = Pline(PipeL, false, 3, 22, y + 4, 40, y + 4);
            h.Label160 = Text(PipeL, "DN160-" + World.Fmt(l160), 31, y + 5.2);
            h.Well = Circle(WellL, 40, y + 4, 0.4);
            return h;
        }

        /// <summary>A main along x = 42 and a manhole with its number beside each household's pipe end.</summary>
        public void Main(params (string no, double y)[] nodes)
        {
            // The main runs 2 units right of each household's well at x = 40.
            Pline("污水主管", false, 256, 42, -50, 42, 100);
            foreach (var (no, y) in nodes) { Circle("污水节点", 42, y, 0.5); Text("污水节点标注", no, 44, y + 1.5); }
        }

        /// <summary>
        /// Matches World's NameG.Hid, so tests can key into NameByHid.
        /// </summary>
        public static string Hid(ObjectId name) => name.Handle.ToString();

        public Tag TagOf(ObjectId id)
        {
            using (var tr = Db.TransactionManager.StartTransaction()) { var t = XD.Get((Entity)tr.GetObject(id, OpenMode.ForRead)); tr.Commit(); return t; }
        }

        public void SetTag(ObjectId id, Tag t)
        {
            using (var tr = Db.TransactionManager.StartTransaction()) { XD.EnsureApp(Db, tr); XD.Set(XD.OpenW(tr, id), t); tr.Commit(); }
        }

        /// <summary>Ledger metadata for a household, as HGI stores it.</summary>
        public void Ledger(ObjectId name, double l110, double l160)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            { Nod.SaveMeta(tr, Db, new HhMeta { Id = Hid(name), HasXl = true, Xl110 = l110, Xl160 = l160, XlRow = 1 }); tr.Commit(); }
        }

        public class Household { public ObjectId House, Name, Pipe110, Label110, Septic, Pipe160, Label160, Well; }
    }
}
