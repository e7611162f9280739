/*
 * Reads a pipe-length ledger workbook, matches drawing household names to its rows, and writes an
 * export workbook. Load finds the header row by a cell reading "编号" in the first sheet. It then
 * assigns two "管长" columns to DN110 and DN160 from labels in the row above. Match keys ledger rows
 * and drawing names through Norm and writes the results into the shared HhMeta dictionary. Export
 * reads those same fields (HasXl, Xl110, Xl160, XlRow) to fill difference columns and, given a
 * source path, to write the annotated lengths back into a copy of the source sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace JieHu
{
    /// <summary>台账 Excel：每户一行</summary>
    public class XlRow
    {
        /// <summary>
        /// Zero-based sheet row index, which Export reuses to address the same row in its copy of
        /// the source sheet.
        /// </summary>
        public int Row;          // 0 基
        public string Name;
        public double D110, D160;
    }
    public class XlSheet
    {
        public string Path;
        /// <summary>
        /// -1 means not found. Load sets HeaderRow and ColName together and throws unless
        /// HeaderRow, Col110 and Col160 are all found.
        /// </summary>
        public int HeaderRow = -1, ColName = -1, Col110 = -1, Col160 = -1;
        public List<XlRow> Rows = new List<XlRow>();
    }
    public static class ExcelIO
    {
        private static string Text(ICell c)
        {
            if (c == null) return "";
            // Formula cells are read through their cached result type, so the last saved value is
            // used without evaluating the formula. Blank, error and any other types give an empty
            // string.
            switch ((c.CellType == CellType.Formula) ? c.CachedFormulaResultType : c.CellType)
            {
                case CellType.String: return (c.StringCellValue ?? "").Trim();
                // Invariant culture keeps "." as the decimal separator whatever the machine locale
                // is.
                case CellType.Numeric: return c.NumericCellValue.ToString(CultureInfo.InvariantCulture);
                case CellType.Boolean: return c.BooleanCellValue.ToString();
                default: return "";
            }
        }
        private static double Num(ICell c)
        {
            if (c == null) return 0;
            var ct = (c.CellType == CellType.Formula) ? c.CachedFormulaResultType : c.CellType;
            if (ct == CellType.Numeric) return c.NumericCellValue;
            // Non-numeric cells fall back to parsing their text, so a string "12.5" gives 12.5.
            // Empty or unparsable text gives 0, so a missing length reads the same as a zero
            // length.
            return double.TryParse(Text(c), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
        /// <summary>表与稿的比较键：去空白 + 去板式前缀</summary>
        public static string Norm(string s)
        {
            // Example: " 楼下 12号 " loses its whitespace to become "楼下12号", then loses the prefix to
            // become "12号", and returns "12". TrimEnd strips every trailing 号, and null yields "".
            s = new string((s ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            if (s.StartsWith("楼下")) s = s.Substring(2);
            return s.TrimEnd('号');
        }

        public static XlSheet Load(string path)
        {
            var r = new XlSheet { Path = path };
            // FileShare.ReadWrite lets the ledger be read while another program still has it open
            // for writing.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                var wb = WorkbookFactory.Create(fs);
                var sh = wb.GetSheetAt(0);
                // Only rows 0 to 30 are searched. The inner break stops at the first matching
                // column, and the outer condition ends the scan at the first matching row.
                for (int i = 0; i <= Math.Min(30, sh.LastRowNum) && r.HeaderRow < 0; i++)
                {
                    var row = sh.GetRow(i); if (row == null) continue;
                    for (int j = 0; j < row.LastCellNum; j++)
                        if (Text(row.GetCell(j)) == "编号") { r.HeaderRow = i; r.ColName = j; break; }
                }
                if (r.HeaderRow < 0) throw new Exception("没有找到表头“编号”列");
                var hr = sh.GetRow(r.HeaderRow);
                // Every header-row column whose text is exactly "管长" is a length candidate.
                var gLens = Enumerable.Range(0, hr.LastCellNum).Where(c => Text(hr.GetCell(c)) == "管长").ToList();
                var up = r.HeaderRow > 0 ? sh.GetRow(r.HeaderRow - 1) : null;
                var band = new List<(int col, int d)>();
                // A label containing "110" takes precedence over "160" when a cell contains both.
                if (up != null) for (int c = 0; c < up.LastCellNum; c++)
                {
                    var t = Text(up.GetCell(c));
                    if (t.Contains("110")) band.Add((c, 110));
                    else if (t.Contains("160")) band.Add((c, 160));
                }
                foreach (var c in gLens)
                {
                    // Each length column takes the nearest band label at or to its left. With
                    // labels at columns 3 (110) and 6 (160) and lengths at 4 and 7, column 4
                    // becomes DN110 and column 7 becomes DN160.
                    var hit = band.Where(g => g.col <= c).OrderByDescending(g => g.col).FirstOrDefault();
                    // With no label to the left, hit is the default tuple whose d is 0. The column
                    // is then taken as 110 while Col110 is still unset, and as 160 after that.
                    int d = hit.d != 0 ? hit.d : (r.Col110 < 0 ? 110 : 160);  // 上行未标管径时按列序推断
                    // Only the first column found for each diameter is kept, and any later ones
                    // are ignored.
                    if (d == 110 && r.Col110 < 0) r.Col110 = c; else if (d == 160 && r.Col160 < 0) r.Col160 = c;
                }
                if (r.Col110 < 0 || r.Col160 < 0) throw new Exception("没有找到 DN110 / DN160 的“管长”列");
                for (int i = r.HeaderRow + 1; i <= sh.LastRowNum; i++)
                {
                    var row = sh.GetRow(i); if (row == null) continue;
                    // Rows whose name cell is empty are skipped, so blank spacer rows and trailing
                    // rows produce no entry.
                    var nm = Text(row.GetCell(r.ColName)); if (nm == "") continue;
                    r.Rows.Add(new XlRow { Row = i, Name = nm, D110 = Num(row.GetCell(r.Col110)), D160 = Num(row.GetCell(r.Col160)) });
                }
            }
            return r;
        }

        /// <summary>稿上名字在表里的匹配：返回 (命中行数, 表里没被用到的名字)</summary>
        public static (int hit, List<string> unused) Match(XlSheet x, IEnumerable<NameG> names, Dictionary<string, HhMeta> meta)
        {
            // Ledger rows are grouped by normalized name, so rows with duplicate names share one
            // key and stay in sheet order within it.
            var dict = x.Rows.GroupBy(r => Norm(r.Name)).ToDictionary(g => g.Key, g => g.ToList());
            int hit = 0;
            var used = new HashSet<XlRow>();
            foreach (var nm in names)
            {
                // Adds an HhMeta for any Hid not yet present, so every drawing name has an entry
                // after Match.
                if (!meta.TryGetValue(nm.Hid, out var m)) meta[nm.Hid] = m = new HhMeta { Id = nm.Hid, Name = nm.Text };
                var key = Norm(nm.Text);
                // An empty key never matches, even if some ledger name normalizes to "".
                if (key != "" && dict.TryGetValue(key, out var rows))
                {
                    // The first row in sheet order supplies the lengths. Every row of the group is
                    // marked used, and XlDup records that the name appears more than once.
                    var rr = rows[0];
                    used.UnionWith(rows);
                    m.HasXl = true; m.Xl110 = rr.D110; m.Xl160 = rr.D160; m.XlRow = rr.Row; m.XlDup = rows.Count > 1;
                    hit++;
                }
                else { m.HasXl = false; m.XlRow = -1; m.XlDup = false; }
            }
            // hit counts drawing names, so two names with the same key both count against one row.
            // The returned list holds the ledger names that no drawing name matched, in sheet
            // order.
            return (hit, x.Rows.Where(rr => !used.Contains(rr)).Select(rr => rr.Name).ToList());
        }

        /// <summary>导出：每户一行（几何 / 标注 / 表 / 差 / 决定 / 问题）+ 问题清单；带同步源时另附一页"同步后原表"</summary>
        public static void Export(Model md, string outPath, string srcPath, JhSettings s)
        {
            var wb = new XSSFWorkbook();
            var bold = wb.CreateCellStyle(); var f = wb.CreateFont(); f.IsBold = true; bold.SetFont(f);
            var yellow = wb.CreateCellStyle(); yellow.FillForegroundColor = IndexedColors.Yellow.Index; yellow.FillPattern = FillPattern.SolidForeground;
            var red = wb.CreateCellStyle(); red.FillForegroundColor = IndexedColors.Rose.Index; red.FillPattern = FillPattern.SolidForeground;

            var sh = wb.CreateSheet("接户统计");
            // The order of these 19 headers must follow the order of the CreateCell calls below.
            string[] head = { "序号", "户名", "状态", "依据", "DN110 标注式", "DN110(图)", "DN160 标注式", "DN160(图)",
                              "DN110 几何(含坡度)", "DN160 几何(含坡度)", "45°拐角", "90°拐角",
                              "DN110(表)", "DN160(表)", "DN110 差", "DN160 差", "化粪池数", "井数", "问题" };
            var h = sh.CreateRow(0);
            for (int i = 0; i < head.Length; i++) { var c = h.CreateCell(i); c.SetCellValue(head[i]); c.CellStyle = bold; }
            int r = 1;
            foreach (var v in md.Ordered)
            {
                var row = sh.CreateRow(r++);
                int c = 0;
                // r has already been incremented, so r - 1 is the one-based sequence number.
                row.CreateCell(c++).SetCellValue(r - 1);
                row.CreateCell(c++).SetCellValue(v.Name);
                // Any status other than Confirmed or Pending is shown as "建议".
                row.CreateCell(c++).SetCellValue(v.M.Status == HhStatus.Confirmed ? "已确认" : (v.M.Status == HhStatus.Pending ? "待查" : "建议"));
                row.CreateCell(c++).SetCellValue(v.M.Decision == "表" ? "以表为准" : (v.M.Decision == "图" ? "以图为准" : ""));
                row.CreateCell(c++).SetCellValue(v.F110);
                row.CreateCell(c++).SetCellValue(v.S110);
                row.CreateCell(c++).SetCellValue(v.F160);
                row.CreateCell(c++).SetCellValue(v.S160);
                row.CreateCell(c++).SetCellValue(Math.Round(v.G110, 2));
                row.CreateCell(c++).SetCellValue(Math.Round(v.G160, 2));
                row.CreateCell(c++).SetCellValue(v.B45);
                row.CreateCell(c++).SetCellValue(v.B90);
                // The difference is annotated length minus ledger length, shown rounded but tested
                // unrounded. For example, S110 = 12.3, Xl110 = 12.0 and ExcelTol = 0.2 give 0.3 in
                // red. Without a match, the four table and difference cells are skipped and left
                // absent, so later columns stay aligned.
                if (v.M.HasXl)
                {
                    row.CreateCell(c++).SetCellValue(v.M.Xl110);
                    row.CreateCell(c++).SetCellValue(v.M.Xl160);
                    var d1 = row.CreateCell(c++); d1.SetCellValue(Math.Round(v.S110 - v.M.Xl110, 2));
                    var d2 = row.CreateCell(c++); d2.SetCellValue(Math.Round(v.S160 - v.M.Xl160, 2));
                    if (Math.Abs(v.S110 - v.M.Xl110) > s.ExcelTol) d1.CellStyle = red;
                    if (Math.Abs(v.S160 - v.M.Xl160) > s.ExcelTol) d2.CellStyle = red;
                }
                else c += 4;
                row.CreateCell(c++).SetCellValue(v.Septics.Count);
                row.CreateCell(c++).SetCellValue(v.Wells.Count);
                row.CreateCell(c++).SetCellValue(string.Join("；", v.Problems));
            }
            // Widths are in 1/256-character units: 18 characters for the name and the two
            // annotation columns, 50 for the last (problems) column, and 11 for the rest.
            for (int i = 0; i < head.Length; i++) sh.SetColumnWidth(i, (i == 1 || i == 4 || i == 6) ? 18 * 256 : (i == head.Length - 1 ? 50 * 256 : 11 * 256));
            // Keeps the sequence and name columns and the header row visible while scrolling.
            sh.CreateFreezePane(2, 1);

            // 问题清单
            var ps = wb.CreateSheet("问题清单"); int pr = 0;
            // Local helper that appends a two-cell row and advances pr.
            void add(string a, string b) { var x = ps.CreateRow(pr++); x.CreateCell(0).SetCellValue(a); x.CreateCell(1).SetCellValue(b); }
            add("类别", "内容");
            foreach (var L in md.Unassigned) add("标注未归户", L.Text + $"  @({L.C.X:0.0},{L.C.Y:0.0})");
            foreach (var L in md.Orphans) add("标注未配管线", L.Text + $"  @({L.C.X:0.0},{L.C.Y:0.0})");
            foreach (var L in md.BadLabels) add("标注格式不规范", L.Text + $"  @({L.C.X:0.0},{L.C.Y:0.0})");
            foreach (var g in md.Gaps) add("管线未连接", $"@({g.X:0.0},{g.Y:0.0})");
            // The location reported is the pipe's first vertex.
            foreach (var p in md.UnassignedPipes) add("管线未归户", $"长{p.Len:0.0}m @({p.P[0].X:0.0},{p.P[0].Y:0.0})");
            ps.SetColumnWidth(0, 16 * 256); ps.SetColumnWidth(1, 50 * 256);

            // 同步后原表：复制源表 + 以图为准的格标黄并写备注
            if (!string.IsNullOrEmpty(srcPath) && System.IO.File.Exists(srcPath))
            {
                // Reparsing gives the header row and length columns, and it throws before the
                // output file is written if they cannot be found.
                var x = Load(srcPath);
                IWorkbook src; using (var fs = new System.IO.FileStream(srcPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) src = WorkbookFactory.Create(fs);
                var s0 = src.GetSheetAt(0);
                var s2 = wb.CreateSheet("同步后原表");
                int maxc = 0;
                // Copies values only, keeping row and column indices so that XlRow still addresses
                // the same row. Numbers stay numeric and formulas become their cached value, while
                // everything else becomes text via Text.
                for (int i = 0; i <= s0.LastRowNum; i++)
                {
                    var srow = s0.GetRow(i); if (srow == null) continue;
                    var drow = s2.CreateRow(i);
                    for (int j = 0; j < srow.LastCellNum; j++)
                    {
                        var sc = srow.GetCell(j); if (sc == null) continue;
                        var ct = (sc.CellType == CellType.Formula) ? sc.CachedFormulaResultType : sc.CellType;
                        var dc = drow.CreateCell(j);
                        if (ct == CellType.Numeric) dc.SetCellValue(sc.NumericCellValue); else dc.SetCellValue(Text(sc));
                    }
                    // maxc ends as the widest row's LastCellNum, the first column beyond all
                    // copied data, which receives the notes.
                    maxc = Math.Max(maxc, srow.LastCellNum);
                }
                // The note heading goes on the header row, and the step is skipped if that row is
                // empty in the source.
                s2.GetRow(x.HeaderRow)?.CreateCell(maxc).SetCellValue("同步说明");
                // Only confirmed households with a ledger row whose decision is not "表" are
                // written back.
                foreach (var v in md.Ordered.Where(u => u.M.HasXl && u.M.XlRow >= 0 && u.M.Status == HhStatus.Confirmed && u.M.Decision != "表"))
                {
                    var row = s2.GetRow(v.M.XlRow); if (row == null) row = s2.CreateRow(v.M.XlRow);
                    var notes = new List<string>();
                    // A cell is overwritten with the annotated length only when it differs by more
                    // than ExcelTol, and the note records the old and new values.
                    if (Math.Abs(v.S110 - v.M.Xl110) > s.ExcelTol)
                    { var c = row.GetCell(x.Col110) ?? row.CreateCell(x.Col110); c.SetCellValue(v.S110); c.CellStyle = yellow; notes.Add("DN110 " + World.Fmt(v.M.Xl110) + "→" + World.Fmt(v.S110)); }
                    if (Math.Abs(v.S160 - v.M.Xl160) > s.ExcelTol)
                    { var c = row.GetCell(x.Col160) ?? row.CreateCell(x.Col160); c.SetCellValue(v.S160); c.CellStyle = yellow; notes.Add("DN160 " + World.Fmt(v.M.Xl160) + "→" + World.Fmt(v.S160)); }
                    // A note is written only when at least one cell changed.
                    if (notes.Count > 0) row.CreateCell(maxc).SetCellValue("以图为准：" + string.Join("，", notes));
                }
            }

            // FileMode.Create replaces any existing file at outPath.
            using (var fs = new System.IO.FileStream(outPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                wb.Write(fs, false);
        }
    }
}
