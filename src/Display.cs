/*
 * Colors the drawing's household model by entity id through a persistent color overrule, and draws
 * non-database transient graphics on top: household outlines, leaders, status badges, split pipe
 * pieces and red rings. Update is the main path: it clears the previous overlay, builds an id to
 * color and lineweight map for ColorOverrule, adds overlay transients, then regenerates. Highlight
 * reuses the same overrule with an ad-hoc id set. The static state (the transient list, Outlines,
 * counters, saved LWDISPLAY, linetype ids) is shared by all methods and reset by Clear and
 * ResolveLinetypes. ShowMarks works apart from all of this and is undone only by disposing its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = System.Drawing.Color;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;
using TransientDrawingMode = Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode;

namespace JieHu
{
    /// <summary>
    /// 着色 = ColorOverrule（按实体 ID 覆盖颜色/线宽，常驻）+ 瞬时图形叠加层。
    ///  · Overrule：启用后常驻覆盖已登记的实体，Regen 后仍有效。
    ///  · 瞬时图形：只用于叠加层（户界虚线轮廓、标注→户点引导线、状态角标、断点/孤立标注圆圈、拆段）。
    /// </summary>
    public static class Display
    {
        /// <summary>
        /// Master switch read by Update; when false, Update empties the overrule map and restores
        /// LWDISPLAY.
        /// </summary>
        public static bool On;

        public enum Mode { ByHousehold, ByStatus }
        /// <summary>
        /// Selects what ColorOf returns: the household's own color, or StatusColor.
        /// </summary>
        public static Mode Md = Mode.ByHousehold;

        // ---------------- 常驻 Overrule ----------------
        static ColorOverrule _ov;
        /// <summary>
        /// LWDISPLAY value from before this class first set it to 1; non-null also means it still
        /// has to be restored, so the saving step runs only once.
        /// </summary>
        static object _lwSaved;

        // ---------------- 瞬时叠加层(轮廓等) ----------------
        static readonly List<Entity> _transients = new List<Entity>();
        public static int TransientCount => _transients.Count;

        /// <summary>本次绘制的户界轮廓：顶点、线宽、是否已向户内内移</summary>
        public static readonly List<(List<Point2d> P, double W, bool Center)> Outlines =
            new List<(List<Point2d>, double, bool)>();
        /// <summary>
        /// Counts entities shown by ShowMarks (three per point); it goes down again when the
        /// returned object is disposed, and Clear does not reset it.
        /// </summary>
        public static int MarkCount;

        public static readonly Color Gray   = Color.FromArgb(150, 150, 150);
        public static readonly Color Red    = Color.FromArgb(225, 35, 35);
        public static readonly Color Green  = Color.FromArgb(40, 170, 70);
        public static readonly Color Yellow = Color.FromArgb(235, 175, 0);
        public static readonly Color Purple = Color.FromArgb(150, 80, 210);

        /// <summary>
        /// Status is tested before Bad, so a Confirmed household is green even when Bad is set;
        /// only households that are neither Confirmed nor Pending can be red or yellow.
        /// </summary>
        public static Color StatusColor(Hh h) => h.M.Status == HhStatus.Confirmed ? Green
            : h.M.Status == HhStatus.Pending ? Purple
            : h.Bad ? Red : Yellow;

        static Color ColorOf(Hh h) => Md == Mode.ByStatus ? StatusColor(h) : h.Color;

        /// <summary>
        /// Drops the alpha channel; only R, G and B reach the overrule.
        /// </summary>
        static EntityColor EC(Color c) => new EntityColor(c.R, c.G, c.B);

        // ======================================================
        //  主刷新 = 可靠的 Overrule（像颜色赋给实体那样稳定）
        // ======================================================
        public static void Update(Session s)
        {
            // Clears first so transients from the previous call never pile up, even on the
            // early-return path.
            Clear();

            // An empty map makes the overrule color nothing, but the overrule itself stays
            // registered; the Regen redraws entities without overrides.
            if (!On || s?.M == null)
            {
                ColorOverrule.Map.Clear();
                RestoreLw();
                Regen();
                return;
            }
            EnsureOverrule();
            // Only looks up linetypes already in the drawing; EnsureLinetypes must have loaded
            // them, or outlines and leaders stay solid.
            ResolveLinetypes(s.Db);   // 户界虚线 DASHED / 引导线 DOT
            if (_lwSaved == null)   // 显示线宽，便于区分管(粗)/墙(细)
            {
                _lwSaved = AcApp.GetSystemVariable("LWDISPLAY");
                AcApp.SetSystemVariable("LWDISPLAY", 1);
            }

            // Later writes to the same id win, so the order of the loops below decides the final
            // color.
            var map = new Dictionary<ObjectId, (EntityColor, LineWeight)>();
            var m = s.M;
            foreach (var h in m.H.Values)
            {
                var ec = EC(ColorOf(h));
                // The current household uses 1.00 mm and every other household uses 0.60 mm;
                // labels and the h.N entity get 0.30 mm regardless.
                var lw = h.Id == s.Current ? LineWeight.LineWeight100 : LineWeight.LineWeight060;
                // Only segments without a parent are colored here; split pieces are handled after
                // the gray entries.
                foreach (var sg in h.Segs.Where(x => x.Parent == null))   // 先画本色...
                    map[sg.Id] = (ec, lw);
                foreach (var lb in h.Labels) map[lb.Id] = (ec, LineWeight.LineWeight030);
                foreach (var p in h.Septics) map[p.Id] = (ec, lw);
                foreach (var p in h.Wells) map[p.Id] = (ec, lw);
                map[h.N.Id] = (ec, LineWeight.LineWeight030);
            }
            // 未分组的元素留灰（可能属于某户但未纳入)
            foreach (var p in m.UnassignedPipes) map[p.Id] = (EC(Gray), LineWeight.LineWeight018);
            foreach (var lb in m.Unassigned) map[lb.Id] = (EC(Gray), LineWeight.LineWeight018);
            // Written after Unassigned, so a label found in both lists ends up red.
            foreach (var lb in m.BadLabels) map[lb.Id] = (EC(Red), LineWeight.LineWeight030);

            // ...后画拆段：父段 = 原管底色(灰,细)，顶一条户色线 ⇒ 既保留管又标户归属
            var pieces = new List<(PipeG P, Color C, LineWeight W)>();
            foreach (var h in m.H.Values)
            {
                bool cur = h.Id == s.Current;
                foreach (var p in h.Segs.Where(x => x.Parent != null))
                {
                    // Overwrites any earlier entry for the parent pipe with thin gray; the
                    // household color is supplied by the transient piece drawn on top of it.
                    map[p.Parent.Id] = (EC(Gray), LineWeight.LineWeight018);
                    pieces.Add((p, ColorOf(h), cur ? LineWeight.LineWeight100 : LineWeight.LineWeight060));
                }
            }
            ColorOverrule.Map = map;
            // A set of every household segment id, using the parent id for split pieces, so each
            // underlying pipe appears once.
            ColorOverrule.Solid = new HashSet<ObjectId>(
                m.H.Values.SelectMany(h => h.Segs)
                    .Select(p => (p.Parent ?? p).Id));
            // _ltCont was refreshed by ResolveLinetypes earlier in this call.
            ColorOverrule.Continuous = _ltCont;

            // 瞬时叠加层：每户虚线轮廓 + 标注→户点引导线 + 状态角标
            double ow = s.S.OutlineWidth;
            // Overlay pass; these are transients, so they are cleared and rebuilt on each Update.
            foreach (var h in m.H.Values)
            {
                var c = ColorOf(h);
                bool cur = h.Id == s.Current;
                // 每块房屋面一圈虚线轮廓
                var rings = h.Houses.Count > 0 ? h.Houses.Select(x => x.P)
                          : h.N.House != null ? new[] { h.N.House.P } : Enumerable.Empty<List<Point2d>>();
                // Outlines come from the household's house polygons, else from h.N.House, else
                // nothing. Example with OutlineWidth 0.2: current household max(0.2, 0.35) = 0.35,
                // others 0.2 × 0.5 = 0.1.
                foreach (var P in rings)
                    AddOutline(P, c, cur ? Math.Max(ow, 0.35) : ow * 0.5);
                // Leaders are drawn for every household when ShowLeaders is set, otherwise only
                // for the current one.
                if (s.S.ShowLeaders || cur)
                    foreach (var lb in h.Labels) AddLeader(lb.C, h.N.P, c);
                // Badge precedence matches StatusColor: confirmed, then pending, then bad; a
                // yellow household gets no badge.
                if (h.M.Status == HhStatus.Confirmed) AddBadge(h.N.P, Green, "√");
                else if (h.M.Status == HhStatus.Pending) AddBadge(h.N.P, Purple, "?");
                else if (h.Bad) AddBadge(h.N.P, Red, "!");
            }
            // Added after the outlines, so pieces are drawn over the outline graphics.
            foreach (var pc in pieces) AddPiece(pc.P.P, pc.C, pc.W);
            // Gaps get a 0.8 radius ring and orphan labels a larger 1.2 ring, both red.
            foreach (var g in m.Gaps) AddRing(g, 0.8, Red);
            foreach (var o in m.Orphans) AddRing(o.C, 1.2, Red);

            // Regen makes the new overrule map take effect on the entities.
            Regen();
        }

        // ---------------- 虚线线型（户界虚线 / 引导线点线） ----------------
        public const string LtHouse = "DASHED";
        /// <summary>
        /// Linetype names looked up in the drawing's linetype table.
        /// </summary>
        public const string LtLeader = "DOT";
        static ObjectId _ltHouse, _ltLeader, _ltCont;
        /// <summary>
        /// Self-check counters, reset by Clear and incremented only when a piece is added or a
        /// dashed or dotted style was actually applied.
        /// </summary>
        public static int PieceCount, OutlineDashed, LeaderDotted;   // 自检计数
        public static bool HasHouseLinetype => !_ltHouse.IsNull;

        /// <summary>确保户界/引导线线型已加载（先 acadiso.lin，失败再 acad.lin），然后解析其 id。</summary>
        public static void EnsureLinetypes(Database db)
        {
            // A failure loading one file falls back to the other; if both fail or the transaction
            // throws, the error is swallowed and the linetype just stays missing.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    foreach (var nm in new[] { LtHouse, LtLeader })
                        if (!ltt.Has(nm))
                        {
                            try { db.LoadLineTypeFile(nm, "acadiso.lin"); }
                            catch { try { db.LoadLineTypeFile(nm, "acad.lin"); } catch { } }
                        }
                    tr.Commit();
                }
            }
            catch { }
            ResolveLinetypes(db);
        }

        /// <summary>解析本图线型 id；图中没有该线型时保持 Null（此时画实线）。</summary>
        static void ResolveLinetypes(Database db)
        {
            // Reset to Null first, so any failure below leaves the ids Null and StyleLine leaves
            // lines solid.
            _ltHouse = _ltLeader = ObjectId.Null;
            _ltCont = db.ContinuousLinetype;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    if (ltt.Has(LtHouse)) _ltHouse = ltt[LtHouse];
                    if (ltt.Has(LtLeader)) _ltLeader = ltt[LtLeader];
                    tr.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts a wanted dash period in drawing units into a LinetypeScale. Example: pattern
        /// 19.05, LTSCALE 1, MSLTSCALE off, period 1.6 gives 1.6 / 19.05 ≈ 0.084; with LTSCALE 2
        /// the result halves, cancelling the global scale.
        /// </summary>
        static double LtScale(Database db, ObjectId ltId, double period)
        {
            // period：想要的线段周期；返回填进 LinetypeScale 的系数
            double pattern = 19.05;   // 读不到图案长度时的默认值
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var rec = (LinetypeTableRecord)tr.GetObject(ltId, OpenMode.ForRead);
                    if (rec.PatternLength > 1e-6) pattern = rec.PatternLength;
                    tr.Commit();
                }
            }
            catch { }
            // A zero or negative LTSCALE is treated as 1, which keeps the division below from
            // using a non-positive divisor.
            double ls = db.Ltscale > 0 ? db.Ltscale : 1.0;
            double paper = 1.0;   // MSLTSCALE 开启时乘以注释比例(CANNOSCALE 1:50→50)
            // Any failure reading MSLTSCALE or the annotation scale leaves the factor at 1.
            try
            {
                if (Convert.ToInt32(AcApp.GetSystemVariable("MSLTSCALE")) != 0 &&
                    db.Cannoscale != null && db.Cannoscale.Scale > 0)
                    paper = db.Cannoscale.Scale;
            }
            catch { }
            return period / (pattern * ls) * paper;
        }

        /// <summary>
        /// Returns without styling when the linetype was not resolved, so the entity keeps its
        /// default linetype. The scale is computed against the working database.
        /// </summary>
        static void StyleLine(Entity e, ObjectId lt, double period)
        {
            if (lt.IsNull) return;
            try
            {
                var db = HostApplicationServices.WorkingDatabase;
                e.LinetypeId = lt;
                e.LinetypeScale = LtScale(db, lt, period);
                // Without Plinegen the pattern restarts at each vertex, so short edges could show
                // no dashes at all.
                if (e is Polyline pl) pl.Plinegen = true;   // 虚线按顶点连续生成
            }
            catch { }
        }

        /// <summary>按实体 ID 染色（只染这些对象本身，用于"该楼层没找到，列出同名对象"的定位）</summary>
        public static void Highlight(IEnumerable<ObjectId> ids)
        {
            // Replaces the whole map with just these ids and empties Solid; it ignores On and
            // leaves Continuous as set before. The ids must be distinct, because ToDictionary
            // throws on a duplicate key.
            Clear();
            EnsureOverrule();
            if (_lwSaved == null)
            {
                _lwSaved = AcApp.GetSystemVariable("LWDISPLAY");
                AcApp.SetSystemVariable("LWDISPLAY", 1);
            }
            var ec = EC(Color.FromArgb(255, 0, 255));   // 亮洋红
            ColorOverrule.Map = ids.ToDictionary(id => id, id => (ec, LineWeight.LineWeight080));
            ColorOverrule.Solid = new HashSet<ObjectId>();
            Regen();
        }

        // ---------------- Overrule ----------------
        static void EnsureOverrule()
        {
            // The overrule is created and registered once for all Entity classes; later calls only
            // swap its static Map and Solid.
            if (_ov != null) return;
            _ov = new ColorOverrule();
            Overrule.AddOverrule(RXObject.GetClass(typeof(Entity)), _ov, false);
            _ov.SetCustomFilter();
            Overrule.Overruling = true;
        }

        /// <summary>
        /// No-op unless LWDISPLAY was changed by this class; a failed restore is ignored, but the
        /// saved value is still dropped.
        /// </summary>
        static void RestoreLw()
        {
            if (_lwSaved == null) return;
            try { AcApp.SetSystemVariable("LWDISPLAY", _lwSaved); }
            catch { }
            _lwSaved = null;
        }

        // ---------------- Transients ----------------
        static void Add(Entity e)
        {
            // 主绘制模式加入瞬时图形并登记，Clear 时统一擦除
            TransientManager.CurrentTransientManager.AddTransient(
                e, TransientDrawingMode.Main, 128, new IntegerCollection());
            // Registered so that Clear can erase and dispose it.
            _transients.Add(e);
        }

        /// <summary>
        /// Erases and disposes every registered transient and resets Outlines and the self-check
        /// counters; marks from ShowMarks are unaffected.
        /// </summary>
        public static void Clear()
        {
            var tm = TransientManager.CurrentTransientManager;
            foreach (var e in _transients)
            {
                // An erase failure is ignored so the entity is still disposed and the loop
                // continues.
                try { tm.EraseTransient(e, new IntegerCollection()); } catch { }
                e.Dispose();
            }
            _transients.Clear();
            Outlines.Clear();
            PieceCount = 0;
            OutlineDashed = 0;
            LeaderDotted = 0;
        }

        // ---------------- 叠加层（瞬时）：户界虚线轮廓 ----------------
        /// <summary>户界虚线轮廓：先向户内内移 0.45+半线宽，使虚线不压在管上；内移失败则沿原户界线。</summary>
        static void AddOutline(IList<Point2d> poly, Color c, double width)
        {
            var pl = new Polyline();
            for (int i = 0; i < poly.Count; i++) pl.AddVertexAt(i, poly[i], 0, 0, 0);
            pl.Closed = true;
            // Inset distance: with width 0.35 the outline moves 0.45 + 0.175 = 0.625 inward.
            double drop = 0.45 + width / 2;
            var clip = Inset(pl, drop);
            // On success the inset curve is a new object, so the unused original is disposed.
            if (clip == null) clip = pl;   // 内移失败 → 沿原户界线
            else pl.Dispose();
            for (int i = 0; i < clip.NumberOfVertices; i++)
                clip.SetStartWidthAt(i, width);
            for (int i = 0; i < clip.NumberOfVertices; i++)
                clip.SetEndWidthAt(i, width);
            clip.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
            var pts = new List<Point2d>();
            for (int i = 0; i < clip.NumberOfVertices; i++) pts.Add(clip.GetPoint2dAt(i));
            // Records the vertices actually drawn and whether the inset succeeded (clip differs
            // from pl only then).
            Outlines.Add((pts, width, clip != pl));
            StyleLine(clip, _ltHouse, 1.6);   // 户界虚线
            OutlineDashed += _ltHouse.IsNull ? 0 : 1;
            Add(clip);
        }

        /// <summary>向内偏移 d：两个方向各试一次，取第一条闭合、面积小于原面积且大于其 1/4 的偏移线；
        /// 其余偏移结果释放。都不合格返回 null。</summary>
        public static Polyline Inset(Polyline pl, double d)
        {
            // Both offset signs are tried because which one shrinks depends on the vertex winding.
            // Example: for area 100, a closed offset is accepted only when its area lies between
            // 25 and 100.
            try
            {
                double a = pl.Area;
                foreach (double sgn in new[] { 1.0, -1.0 })
                {
                    var offs = pl.GetOffsetCurves(sgn * d);
                    Polyline best = null;
                    foreach (DBObject o in offs)
                    {
                        // Only the first qualifying curve is kept; every other curve returned by
                        // the offset, including any after it, is disposed.
                        if (best == null && o is Polyline q && q.Closed && q.Area < a && q.Area > a * 0.25)
                        {
                            best = q;
                            continue;
                        }
                        o.Dispose();
                    }
                    if (best != null) return best;
                }
            }
            catch { }
            return null;
        }

        /// <summary>拆段：按户色与线宽画一条瞬时多段线</summary>
        static void AddPiece(IList<Point2d> pts, Color c, LineWeight lw)
        {
            // Left open, unlike outlines; its LineWeight shows because Update turns LWDISPLAY on.
            var pl = new Polyline();
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
            pl.LineWeight = lw;
            Add(pl);
            PieceCount++;
        }

        /// <summary>标注→户点引导线 (DOT)；无线型则为户色实线</summary>
        static void AddLeader(Point2d a, Point2d b, Color c)
        {
            // Dot period 0.6; with no DOT linetype the line stays solid and LeaderDotted is not
            // incremented.
            var ln = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
            ln.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
            StyleLine(ln, _ltLeader, 0.6);
            if (!_ltLeader.IsNull) LeaderDotted++;
            Add(ln);
        }

        /// <summary>
        /// Plain solid colored line, registered like the other transients.
        /// </summary>
        static void AddLine(Point2d a, Point2d b, Color c)
        {
            var ln = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
            ln.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
            Add(ln);
        }

        static void AddRing(Point2d p, double r, Color c)
        {
            // Circle in the XY plane at the given point, registered for Clear.
            var cir = new Circle(new Point3d(p.X, p.Y, 0), Vector3d.ZAxis, r);
            cir.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
            Add(cir);
        }

        /// <summary>状态角标：户点上方一个小圆角条 + 符号（同色），颜色+符号双编码。</summary>
        static void AddBadge(Point2d at, Color c, string sym)
        {
            // Two vertices 1.5 apart, each with bulge 1, form two half arcs, so the closed shape
            // is a ring of radius 0.75 drawn 0.15 wide, 2.4 units above the point.
            double w = 0.75, h = 0.15;   // 半长 / 线宽
            var o = new Point2d(at.X, at.Y + 2.4);   // 悬在户点上方
            var col = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
            var box = new Polyline();
            box.AddVertexAt(0, new Point2d(o.X - w, o.Y), 1, h, h);
            box.AddVertexAt(1, new Point2d(o.X + w, o.Y), 1, h, h);
            box.Closed = true;
            box.Color = col;
            Add(box);
            var t = new DBText { TextString = sym, Height = 1.0 };   // 符号：绿√/紫?/红!
            t.Color = col;
            // Shifted left and down so a 1.0-high symbol sits roughly inside the ring.
            t.Position = new Point3d(o.X - 0.3, o.Y - 0.5, 0);
            Add(t);
        }

        // ---------------- 定位标记（红×） ----------------
        /// <summary>
        /// 在给定点画醒目红色标记并直接 UpdateScreen。
        /// 返回的对象释放时擦除。瞬时图形不进图纸(不会被拾取)，无残留。
        /// </summary>
        public static IDisposable ShowMarks(List<Point2d> pts)
        {
            // Uses its own list rather than _transients, so only the returned disposer removes
            // these marks.
            var marks = new List<Entity>();
            var tm = TransientManager.CurrentTransientManager;
            foreach (var at in pts)
            {
                var col = Autodesk.AutoCAD.Colors.Color.FromRgb(Red.R, Red.G, Red.B);
                // Size 2 gives a width of 0.35; the two bulged vertices make a ring of radius 2,
                // crossed by diagonals reaching ±1.3.
                double s = 2.0, w = s * 0.175;
                var h = new Polyline();
                h.AddVertexAt(0, new Point2d(at.X - s, at.Y), 1, w, w);
                h.AddVertexAt(1, new Point2d(at.X + s, at.Y), 1, w, w);
                h.Closed = true;
                h.Color = col;
                var d1 = new Polyline();   // 正对角
                d1.AddVertexAt(0, new Point2d(at.X - 1.3, at.Y - 1.3), 0, w, w);
                d1.AddVertexAt(1, new Point2d(at.X + 1.3, at.Y + 1.3), 0, w, w);
                d1.Color = col;
                var d2 = new Polyline();   // 反对角
                d2.AddVertexAt(0, new Point2d(at.X - 1.3, at.Y + 1.3), 0, w, w);
                d2.AddVertexAt(1, new Point2d(at.X + 1.3, at.Y - 1.3), 0, w, w);
                d2.Color = col;
                foreach (var pl in new Entity[] { h, d1, d2 })
                {
                    // These marks are drawn topmost and are not put in _transients. Clear and Update
                    // never remove them; only disposing the returned object does.
                    tm.AddTransient(pl, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                    marks.Add(pl);
                    MarkCount++;
                }
            }
            // No Regen is done here, so UpdateScreen is needed for the marks to appear at once.
            try { AcApp.DocumentManager.MdiActiveDocument?.Editor.UpdateScreen(); } catch { }
            // The closure keeps the same transient manager and mark list, erasing and disposing
            // each mark and decrementing MarkCount once per entity.
            return new Disposer(() =>
            {
                foreach (var e in marks)
                {
                    try { tm.EraseTransient(e, new IntegerCollection()); } catch { }
                    e.Dispose(); MarkCount--;
                }
                try { AcApp.DocumentManager.MdiActiveDocument?.Editor.UpdateScreen(); } catch { }
            });
        }

        /// <summary>
        /// Runs the given action on Dispose, letting ShowMarks hand back its cleanup as an
        /// IDisposable.
        /// </summary>
        private class Disposer : IDisposable
        {
            private readonly Action _a;
            public Disposer(Action a) { _a = a; }
            public void Dispose() => _a();
        }

        /// <summary>
        /// Does nothing when no document is active; a Regen failure is ignored.
        /// </summary>
        static void Regen()
        {
            try { AcApp.DocumentManager.MdiActiveDocument?.Editor.Regen(); }
            catch { }
        }

    }
}
