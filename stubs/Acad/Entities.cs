// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices entities), written from the
// plug-in's calls: text, lines, polylines, circles, block references and proxies with real geometry
// (extents, closest points, curve parameters, splitting, exploding). Arcs (bulges) are kept but
// measured as straight segments. Not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight018 = 18, LineWeight030 = 30, LineWeight060 = 60, LineWeight080 = 80, LineWeight100 = 100
    }

    public struct Extents3d
    {
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) throw new InvalidOperationException("eInvalidExtents");
            return new Extents3d(new Point3d(l.Min(p => p.X), l.Min(p => p.Y), l.Min(p => p.Z)), new Point3d(l.Max(p => p.X), l.Max(p => p.Y), l.Max(p => p.Z)));
        }
    }

    public class DBObjectCollection : IEnumerable<DBObject>, IDisposable
    {
        readonly List<DBObject> _l = new List<DBObject>();
        public int Count => _l.Count;
        public DBObject this[int i] => _l[i];
        public void Add(DBObject o) => _l.Add(o);
        public IEnumerator<DBObject> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public ObjectId LinetypeId { get; set; }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        /// <summary>The outline used for extents and fence selection (world XY).</summary>
        internal abstract List<Point3d> Outline();
        internal virtual bool ClosedOutline => false;
        internal abstract string DxfName { get; }
        public virtual Extents3d GeometricExtents => Extents3d.Of(Outline());
        /// <summary>
        /// Only BlockReference and ProxyEntity override this here, so exploding a Polyline or
        /// Polyline2d throws eNotApplicable, whereas AutoCAD breaks them into lines and arcs.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet) => throw new InvalidOperationException("eNotApplicable");
        public abstract void TransformBy(Matrix3d m);
    }

    public class DBText : Entity
    {
        string _s = "";
        public string TextString { get => _s; set { CheckWrite(); _s = value ?? ""; } }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public double Height { get; set; } = 2.5;
        internal override string DxfName => "TEXT";
        /// <summary>Text box: CJK characters one height wide, others 0.6; rotated about the insertion point.</summary>
        internal override List<Point3d> Outline() => TextBox(Position, Rotation, TextWidth(_s, Height), Height);
        internal static double TextWidth(string s, double h) => Math.Max(1, s.Sum(c => c > 0x2E80 ? 1.0 : 0.6)) * h;
        internal static List<Point3d> TextBox(Point3d p, double rot, double w, double h)
        {
            double c = Math.Cos(rot), s = Math.Sin(rot);
            Point3d at(double x, double y) => new Point3d(p.X + x * c - y * s, p.Y + x * s + y * c, p.Z);
            return new List<Point3d> { at(0, 0), at(w, 0), at(w, h), at(0, h) };
        }
        internal override bool ClosedOutline => true;
        /// <summary>
        /// Only position and rotation follow the matrix; Height is left as it was, whereas AutoCAD
        /// scales text height under a scaling transform.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var d = Position + new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
            Position = Position.TransformBy(m); var d2 = d.TransformBy(m);
            Rotation = Math.Atan2(d2.Y - Position.Y, d2.X - Position.X);
        }
    }

    public class MText : Entity
    {
        string _s = "";
        public string Contents { get => _s; set { CheckWrite(); _s = value ?? ""; } }
        /// <summary>Contents without paragraph codes.</summary>
        public string Text => _s.Replace("\\P", "\n");
        public Point3d Location { get; set; }
        public double Rotation { get; set; }
        public double TextHeight { get; set; } = 2.5;
        internal override string DxfName => "MTEXT";
        // Attached top left: the box hangs below the location.
        internal override List<Point3d> Outline() => DBText.TextBox(Location, Rotation, DBText.TextWidth(Text, TextHeight), -TextHeight);
        internal override bool ClosedOutline => true;
        /// <summary>
        /// TextHeight is kept under any matrix, unlike AutoCAD, which scales it with the transform.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var d = Location + new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
            Location = Location.TransformBy(m); var d2 = d.TransformBy(m);
            Rotation = Math.Atan2(d2.Y - Location.Y, d2.X - Location.X);
        }
    }

    /// <summary>
    /// Curves as chains of straight segments. Parameters: a line's run from 0 to its length; a
    /// polyline's run from vertex index to vertex index.
    /// </summary>
    public abstract class Curve : Entity
    {
        internal abstract List<Point3d> Vertices { get; }
        internal virtual bool ParamIsLength => false;
        internal abstract Curve Make(List<Point3d> pts);
        internal override List<Point3d> Outline() => Vertices;
        List<Point3d> Path() { var v = Vertices; if (ClosedOutline && v.Count > 2) v = v.Concat(new[] { v[0] }).ToList(); return v; }

        public Point3d StartPoint => Path()[0];
        public Point3d EndPoint => ClosedOutline ? Path()[0] : Path().Last();
        public double StartParam => 0;
        public double EndParam => ParamIsLength ? (EndPoint - StartPoint).Length : Path().Count - 1;

        /// <summary>
        /// The extend flag is ignored and the nearest point is always taken on the segments
        /// themselves, whereas AutoCAD extends the curve when it is true.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d p, bool extend)
        {
            var v = Path(); Point3d best = v[0]; double bd = double.MaxValue;
            for (int i = 0; i + 1 < v.Count; i++)
            {
                var q = Foot(v[i], v[i + 1], p, out _);
                double d = (q - p).Length;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }

        public double GetParameterAtPoint(Point3d p)
        {
            var v = Path();
            for (int i = 0; i + 1 < v.Count; i++)
            {
                var q = Foot(v[i], v[i + 1], p, out double t);
                if ((q - p).Length < 1e-6) return ParamIsLength ? t * (v[1] - v[0]).Length : i + t;
            }
            throw new ArgumentException("eInvalidInput: point not on curve");
        }

        Point3d PointAtParam(double par)
        {
            var v = Path();
            if (ParamIsLength) { double L = (v[1] - v[0]).Length; return Lerp(v[0], v[1], L > 0 ? par / L : 0); }
            int i = Math.Min((int)Math.Floor(par), v.Count - 2);
            return Lerp(v[i], v[i + 1], par - i);
        }

        /// <summary>
        /// Each piece gets the layer, color, linetype, lineweight and xdata, but not the linetype
        /// scale, and polyline pieces get zero bulges and widths; AutoCAD's split curves keep the
        /// source's properties and arcs.
        /// </summary>
        public DBObjectCollection GetSplitCurves(DoubleCollection pars)
        {
            var v = Path(); var res = new DBObjectCollection();
            var cuts = new List<double> { StartParam };
            cuts.AddRange(pars.Where(x => x > StartParam && x < EndParam).OrderBy(x => x));
            cuts.Add(EndParam);
            for (int k = 0; k + 1 < cuts.Count; k++)
            {
                var pts = new List<Point3d> { PointAtParam(cuts[k]) };
                if (!ParamIsLength)
                    for (int i = (int)Math.Floor(cuts[k]) + 1; i < cuts[k + 1]; i++) pts.Add(v[i]);
                pts.Add(PointAtParam(cuts[k + 1]));
                var c = Make(pts);
                c.Layer = Layer; c.Color = Color; c.LinetypeId = LinetypeId; c.LineWeight = LineWeight;
                c.XData = XData;
                res.Add(c);
            }
            return res;
        }

        /// <summary>The stand-in computes no offsets: it returns an empty set, which callers treat as failure.</summary>
        public DBObjectCollection GetOffsetCurves(double offsetDist) => new DBObjectCollection();

        static Point3d Lerp(Point3d a, Point3d b, double t) => new Point3d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
        static Point3d Foot(Point3d a, Point3d b, Point3d p, out double t)
        {
            var ab = b - a; double l2 = ab.X * ab.X + ab.Y * ab.Y + ab.Z * ab.Z;
            t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y + (p.Z - a.Z) * ab.Z) / l2));
            return Lerp(a, b, t);
        }
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { P0 = start; P1 = end; }
        Point3d P0, P1;
        public new Point3d StartPoint { get => P0; set => P0 = value; }
        public new Point3d EndPoint { get => P1; set => P1 = value; }
        internal override List<Point3d> Vertices => new List<Point3d> { P0, P1 };
        internal override bool ParamIsLength => true;
        internal override string DxfName => "LINE";
        internal override Curve Make(List<Point3d> pts) => new Line(pts[0], pts[pts.Count - 1]);
        public override void TransformBy(Matrix3d m) { P0 = P0.TransformBy(m); P1 = P1.TransformBy(m); }
    }

    public class Polyline : Curve
    {
        class V { public Point2d P; public double Bulge, Sw, Ew; }
        List<V> _v = new List<V>();
        public int NumberOfVertices => _v.Count;
        public bool Closed { get; set; }
        public bool Plinegen { get; set; }
        public double Elevation { get; set; }
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            _v.Insert(index, new V { P = pt, Bulge = bulge, Sw = startWidth, Ew = endWidth });
        public Point2d GetPoint2dAt(int i) => _v[i].P;
        public void SetStartWidthAt(int i, double w) => _v[i].Sw = w;
        public void SetEndWidthAt(int i, double w) => _v[i].Ew = w;
        /// <summary>Shoelace area of the vertices, as if closed.</summary>
        public double Area
        {
            get
            {
                double s = 0;
                for (int i = 0, j = _v.Count - 1; i < _v.Count; j = i++) s += (_v[j].P.X + _v[i].P.X) * (_v[j].P.Y - _v[i].P.Y);
                return Math.Abs(s / 2);
            }
        }
        internal override List<Point3d> Vertices => _v.Select(v => new Point3d(v.P.X, v.P.Y, Elevation)).ToList();
        internal override bool ClosedOutline => Closed;
        internal override string DxfName => "LWPOLYLINE";
        internal override Curve Make(List<Point3d> pts)
        {
            var p = new Polyline { Elevation = Elevation };
            for (int i = 0; i < pts.Count; i++) p.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            return p;
        }
        public override object Clone() { var c = (Polyline)base.Clone(); c._v = _v.Select(v => new V { P = v.P, Bulge = v.Bulge, Sw = v.Sw, Ew = v.Ew }).ToList(); return c; }
        public override void TransformBy(Matrix3d m)
        {
            // The transformed Z is dropped and Elevation stays unchanged, unlike AutoCAD, where a
            // move along Z changes the elevation.
            foreach (var v in _v) { var q = new Point3d(v.P.X, v.P.Y, Elevation).TransformBy(m); v.P = new Point2d(q.X, q.Y); }
        }
    }

    public enum Poly2dType { SimplePoly, FitCurvePoly, QuadSplinePoly, CubicSplinePoly }

    public class Vertex2d : Entity
    {
        public Point3d Position { get; set; }
        internal override List<Point3d> Outline() => new List<Point3d> { Position };
        internal override string DxfName => "VERTEX";
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
    }

    /// <summary>Old-style polyline: its vertices become database objects when it is added to a database.</summary>
    public class Polyline2d : Curve, IEnumerable<ObjectId>
    {
        List<Vertex2d> _v;
        public bool Closed { get; set; }
        /// <summary>
        /// The polyline type, widths and bulges are ignored and only the points, elevation and
        /// closed flag are kept, whereas AutoCAD builds the polyline from all of them.
        /// </summary>
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        {
            _v = vertices.Select(p => new Vertex2d { Position = new Point3d(p.X, p.Y, elevation) }).ToList();
            Closed = closed;
        }
        internal override void OnAdded(Database db) { foreach (var v in _v) db.Add(v, ObjectId); }
        public IEnumerator<ObjectId> GetEnumerator() => _v.Select(v => v.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override List<Point3d> Vertices => _v.Select(v => v.Position).ToList();
        internal override bool ClosedOutline => Closed;
        internal override string DxfName => "POLYLINE";
        internal override Curve Make(List<Point3d> pts)
        {
            var c = new Point3dCollection(); c.AddRange(pts);
            return new Polyline2d(Poly2dType.SimplePoly, c, pts[0].Z, false, 0, 0, null);
        }
        public override object Clone() { var c = (Polyline2d)base.Clone(); c._v = _v.Select(v => new Vertex2d { Position = v.Position }).ToList(); return c; }
        public override void TransformBy(Matrix3d m) { foreach (var v in _v) v.TransformBy(m); }
    }

    /// <summary>
    /// Parameters here run by vertex index over the 32-sided outline, from 0 to 32, not by angle in
    /// radians as in AutoCAD. Splitting always throws because Make throws, where AutoCAD returns
    /// arcs.
    /// </summary>
    public class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal is ignored and the circle always lies parallel to world XY, unlike AutoCAD,
        /// which uses the normal to orient the circle.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        /// <summary>A 32-sided polygon stands in for the circle's outline.</summary>
        internal override List<Point3d> Vertices => Enumerable.Range(0, 32)
            .Select(i => new Point3d(Center.X + Radius * Math.Cos(i * Math.PI / 16), Center.Y + Radius * Math.Sin(i * Math.PI / 16), Center.Z)).ToList();
        internal override bool ClosedOutline => true;
        public override Extents3d GeometricExtents => new Extents3d(new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z));
        internal override string DxfName => "CIRCLE";
        internal override Curve Make(List<Point3d> pts) => throw new InvalidOperationException("eNotApplicable");
        public override void TransformBy(Matrix3d m)
        {
            var e = (Center + new Vector3d(Radius, 0, 0)).TransformBy(m);
            Center = Center.TransformBy(m); Radius = (e - Center).Length;
        }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public ObjectId BlockTableRecord { get; }
        internal override string DxfName => "INSERT";
        Matrix3d Xf => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
        /// <summary>Copies of the definition's entities, placed at this reference's position and rotation.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var def = (BlockTableRecord)BlockTableRecord.Db.Objects[BlockTableRecord.H];
            foreach (var id in def)
            {
                var e = (Entity)((Entity)id.Db.Objects[id.H]).Clone();
                e.TransformBy(Xf);
                entitySet.Add(e);
            }
        }
        internal override List<Point3d> Outline()
        {
            var c = new DBObjectCollection(); Explode(c);
            var pts = c.Cast<Entity>().SelectMany(e => { try { var x = e.GeometricExtents; return new[] { x.MinPoint, x.MaxPoint }; } catch { return new Point3d[0]; } }).ToList();
            return pts.Count > 0 ? pts : new List<Point3d> { Position };
        }
        public override void TransformBy(Matrix3d m)
        {
            var d = (Position + new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)).TransformBy(m);
            Position = Position.TransformBy(m); Rotation = Math.Atan2(d.Y - Position.Y, d.X - Position.X);
        }
    }

    /// <summary>
    /// An object of a program that is not loaded. The stand-in carries the proxy graphics it was made
    /// with, which Explode hands back as copies.
    /// </summary>
    public class ProxyEntity : Entity
    {
        readonly List<Entity> _g;
        public ProxyEntity(params Entity[] graphics) { _g = graphics.ToList(); }
        internal override string DxfName => "ACAD_PROXY_ENTITY";
        public override void Explode(DBObjectCollection entitySet) { foreach (var e in _g) entitySet.Add((Entity)e.Clone()); }
        internal override List<Point3d> Outline() => _g.SelectMany(e => e.Outline()).ToList();
        public override void TransformBy(Matrix3d m) { foreach (var e in _g) e.TransformBy(m); }
    }
}
