/*
 * Holds the data from a scanned drawing: pipes, dimension labels, household name texts, household
 * outline polylines and wells. Each item keeps its ObjectId, a Tag, and fields for a newly
 * assigned household name. The types are linked to each other: PipeG.Labs and LabelG.Pipe connect
 * pipes and labels, Adj and Parent connect pipes to each other, and NameG.House points to the
 * outline that contains a name. Only Dn and MultiHh compute anything.
 */
using System; using System.Collections.Generic; using System.Linq; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    /// <summary>管线：记录线（可能是多段折线）的端点和「标签归属」。</summary>
    public class PipeG
    {
        public ObjectId Id; public List<Point2d> P; public double Len; public string Layer; public Point2d Min, Max;
        public List<LabelG> Labs = new List<LabelG>();
        public Tag Tag; // 记号
        public int ColorDn;       // 按颜色得出的管径
        /// <summary>
        /// The first label's Dn wins, then ColorDn if it is positive, then the Tag's Dn, then 0.
        /// For example, a pipe with no labels, ColorDn 0 and a null Tag gives 0.
        /// </summary>
        public int Dn => Labs.Count > 0 ? Labs[0].Dn : (ColorDn > 0 ? ColorDn : (Tag?.Dn ?? 0));
        /// <summary>这根管线上的标签是否归属两个以上不同的户。</summary>
        public bool MultiHh(Func<LabelG, string> hhOf) => Labs.Select(hhOf).Where(h => h != null).Distinct().Count() > 1;
        /// <summary>
        /// Adj holds pipes whose actual endpoints meet this pipe's endpoints, not pipes that are
        /// only nearby.
        /// </summary>
        public List<PipeG> Adj = new List<PipeG>(); // 按实际端点连通
        public int Ci; // 颜色键（World.Key）
        public string NewHh; public int NewDn;  // 改标的户名 / 管径
        public NameG TopoHh; public double TopoDist; // 按连通结构推定的户名及其距离
        public PipeG Parent;
    }
    /// <summary>标注文字。</summary>
    public class LabelG
    {
        public ObjectId Id; public string Text; public int Dn; public double L; // L = 米
        public Point2d C; public double Ang; public double Height;
        public PipeG Pipe;          // 归属的管线（可能为空）
        public Tag Tag; public string NewHh; public int Ci;        // 记号 / 改标的户名 / 颜色键
    }
    /// <summary>户名标注。</summary>
    public class NameG
    {
        public ObjectId Id; public string Hid; public string Text; public Point2d P;
        public PolyG House;         // 落在哪个户位图内（可能为空）
        public Tag Tag;
    }
    /// <summary>户位图（闭合多段线）。</summary>
    public class PolyG
    {
        public ObjectId Id; public List<Point2d> P; public double Area; public string Layer; public Point2d C;
        public Tag Tag; public string NewHh;        // 改标的户名
    }
    /// <summary>水井。</summary>
    public class WellG
    {
        public ObjectId Id; public Point2d P; public Tag Tag; public string NewHh;
    }
}
