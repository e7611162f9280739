using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    /// <summary>一个图元归结成识别规则要看的特征：类型、图层、颜色、文字、位置、折点、面积。</summary>
    public class Feat
    {
        public ObjectId Id;
        public string Type;              // 文字 / 线 / 闭合线 / 块 / 圆
        public string Layer;
        public int Color;                // World.Key 的颜色键，随层已按图层换算
        public string Text;              // 只有文字有
        public Point2d C;                // 文字框中心、块插入点、圆心、折线包围框中心
        public double Ang, Height;       // 文字方向(0–180°)与字高
        public List<Point2d> P;          // 折点；块和圆为 null
        public double Area, Length;

        /// <summary>图层名 → 图层颜色键。</summary>
        public static Dictionary<string, int> Layers(Database db, Transaction tr)
        {
            var d = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in lt)
            {
                var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                d[l.Name] = World.Key(l.Color);
            }
            return d;
        }

        /// <summary>不是文字、线、块或圆的图元返回 null。</summary>
        public static Feat Of(Entity e, Transaction tr, Dictionary<string, int> layers)
        {
            var f = new Feat { Id = e.ObjectId, Layer = e.Layer, Color = World.ColorOf(e, layers) };
            if (World.TextInfo(e, out f.Text, out f.C, out f.Ang, out f.Height)) { f.Type = "文字"; return f; }
            if (e is BlockReference b) { f.Type = "块"; f.C = new Point2d(b.Position.X, b.Position.Y); return f; }
            if (e is Circle c) { f.Type = "圆"; f.C = new Point2d(c.Center.X, c.Center.Y); f.Area = System.Math.PI * c.Radius * c.Radius; return f; }
            var pts = World.CurvePoints(tr, e, out bool closed);
            if (pts == null || pts.Count < 2) return null;
            f.Type = closed ? "闭合线" : "线";
            f.P = pts;
            f.Length = Geo.Length(pts);
            if (closed) f.Area = Geo.Area(pts);
            var bb = Geo.Bounds(pts);
            f.C = new Point2d((bb.min.X + bb.max.X) / 2, (bb.min.Y + bb.max.Y) / 2);
            return f;
        }
    }
}
