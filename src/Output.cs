/*
 * Builds per-household pipe quantities from the drawing, writes them to an Excel summary, reads
 * back a copy the user may have edited, and turns each household into a Word form plus SVG and PNG
 * sketches. Run drives the flow: LoadMains, then Compute, then optionally WriteSummary, then
 * ReadSummary and one document per household. The Cols table is shared by writer and reader:
 * header text locates columns on read, the getter fills cells, the setter parses text back. A null
 * getter marks a formula column, and a null setter marks a column that is never read back, so the
 * shared Wells value is restored only through the inspection-well column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace JieHu
{
    /// <summary>汇总表 / 签证单 / 附件的生成与读取。</summary>
    public static class Output
    {
        /// <summary>
        /// Run writes this workbook and later reads user edits from the same path, so the name ties
        /// the two steps together.
        /// </summary>
        public const string SummaryName = "工程汇总.xlsx";

        // 列定义：标题，取值，写回（回读时用），次序即输出次序
        static readonly (string H, Func<Qty, object> V, Action<Qty, string> W, int Wd)[] Cols =
        {
            ("序号",          q => q.Seq,                 (q, v) => { if (int.TryParse(v, out var n)) q.Seq = n; }, 6),
            ("户名",          q => q.Name,                (q, v) => q.Name = v, 14),
            ("井号/编号",     q => q.WellNo,              (q, v) => q.WellNo = v, 20),
            ("接户井",        q => q.Node,                (q, v) => q.Node = v, 8),

            ("Φ110 管长式",   q => q.F110,                (q, v) => q.F110 = v, 22),
            ("Φ110 管长(m)",  q => q.L110,                (q, v) => q.L110 = D(v), 10),
            ("Φ110 破路(m)",  null,                       null, 10),   // 公式：系数×管长
            ("Φ110 45°弯头",  q => q.E45_110,             (q, v) => q.E45_110 = I(v), 8),
            ("Φ110 90°弯头",  q => q.E90_110,             (q, v) => q.E90_110 = I(v), 8),
            ("Φ110 三通",     q => q.Tee110,              (q, v) => q.Tee110 = I(v), 8),
            ("Φ110 直接",     q => q.Cpl110,              (q, v) => q.Cpl110 = I(v), 8),

            ("Φ160 管长式",   q => q.F160,                (q, v) => q.F160 = v, 16),
            ("Φ160 管长(m)",  q => q.L160,                (q, v) => q.L160 = D(v), 10),
            ("Φ160 破路(m)",  null,                       null, 10),
            ("Φ160 45°弯头",  q => q.E45_160,             (q, v) => q.E45_160 = I(v), 8),
            ("Φ160 90°弯头",  q => q.E90_160,             (q, v) => q.E90_160 = I(v), 8),
            ("Φ160 三通",     q => q.Tee160,              (q, v) => q.Tee160 = I(v), 8),
            ("Φ160 直接",     q => q.Cpl160,              (q, v) => q.Cpl160 = I(v), 8),

            ("马鞍头(个)",    q => q.Saddle,              (q, v) => q.Saddle = v, 8),
            ("井破路(m)",     q => q.WellBreak,           (q, v) => q.WellBreak = v, 8),
            ("接头90°弯头(个)", q => q.WellElbow,         (q, v) => q.WellElbow = v, 9),
            ("Φ315检查井(座)", q => q.Wells,              (q, v) => q.Wells = I(v), 9),
            ("Φ500井盖(套)", q => q.Wells,                null, 9),

            ("状态",          q => q.Status,              (q, v) => q.Status = v, 8),
            ("备注",          q => q.Note,                (q, v) => q.Note = v, 40),
        };

        /// <summary>
        /// Parses with the invariant culture, and any text that fails gives 0, so an empty or
        /// non-numeric cell overwrites the value with 0: "21.5" gives 21.5, but "21,5" gives 0
        /// because thousands separators are not allowed.
        /// </summary>
        static double D(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        /// <summary>
        /// Tries a plain integer first, then falls back to D and rounds, so "3.0" gives 3 and "2.5"
        /// gives 2 because Math.Round rounds halves to even.
        /// </summary>
        static int I(string v) => int.TryParse(v, out var n) ? n : (int)Math.Round(D(v));

        // ---------------- 数据生成 ----------------

        public static Mains LoadMains(Session s)
        {
            using var tr = s.Db.TransactionManager.StartTransaction();
            // Mains.Collect reads the drawing database through this transaction, and the commit
            // closes it before the result is returned.
            var m = Mains.Collect(s.Db, tr, s.S);
            tr.Commit();
            return m;
        }

        public static List<Qty> Compute(Session s, IEnumerable<Hh> hhs, Mains mains)
        {
            // seq is captured by the lambda, so numbers follow the sorted order starting at 1;
            // three households get Seq 1, 2 and 3, and ReadSummary later matches rows by this
            // number.
            int seq = 0;
            return hhs.OrderBy(h => h.SortKey).ThenBy(h => h.Name)
                .Select(h => { var q = Qty.From(h, mains, s.S); q.Seq = ++seq; return q; })
                .ToList();
        }

        // ---------------- 汇总表写出 ----------------

        public static void WriteSummary(string path, List<Qty> qs, JhSettings s, string title)
        {
            var wb = new XSSFWorkbook();
            var ws = wb.CreateSheet("工程汇总");

            var f1 = wb.CreateFont(); f1.FontHeightInPoints = 16; f1.IsBold = true; f1.FontName = "宋体";
            var f2 = wb.CreateFont(); f2.IsBold = true; f2.FontName = "宋体";
            var f3 = wb.CreateFont(); f3.FontName = "宋体";
            // The local Style function below can be called here because local functions are
            // visible throughout the method, and it captures wb for creating styles.
            var st1 = Style(f1, false, -1, HorizontalAlignment.Center);
            var st2 = Style(f2, true, IndexedColors.Grey25Percent.Index, HorizontalAlignment.Center);
            var st3 = Style(f3, true, -1, HorizontalAlignment.Center);
            var stL = Style(f3, true, -1, HorizontalAlignment.Left);
            var stS = Style(f2, true, IndexedColors.LightYellow.Index, HorizontalAlignment.Center);
            // stN shows doubles with up to two decimals, and it is also used for the break formula
            // cells.
            var stN = Style(f3, true, -1, HorizontalAlignment.Center); stN.DataFormat = wb.CreateDataFormat().GetFormat("0.##");
            var stW = Style(f3, true, IndexedColors.Rose.Index, HorizontalAlignment.Left);

            // 标题
            var r0 = ws.CreateRow(0); r0.HeightInPoints = 30;
            var c0 = r0.CreateCell(0); c0.SetCellValue(title); c0.CellStyle = st1;
            // The title cell is merged across every column, so the merge widens automatically when
            // Cols grows.
            ws.AddMergedRegion(new CellRangeAddress(0, 0, 0, Cols.Length - 1));

            // 表头
            var rh = ws.CreateRow(1); rh.HeightInPoints = 34;
            for (int i = 0; i < Cols.Length; i++)
            {
                var c = rh.CreateCell(i); c.SetCellValue(Cols[i].H); c.CellStyle = st2;
                // Widths are in 1/256 of a character, so Wd 20 gives 20*256+200 = 5320.
                ws.SetColumnWidth(i, Cols[i].Wd * 256 + 200);
            }

            // 数据
            int iL110 = Array.FindIndex(Cols, x => x.H == "Φ110 管长(m)"), iL160 = Array.FindIndex(Cols, x => x.H == "Φ160 管长(m)");
            // Converts a zero-based index to column letters: the Φ110 length column has index 5,
            // which gives "F".
            string Fm(int id) => CellReference.ConvertNumToColString(id);
            for (int r = 0; r < qs.Count; r++)
            {
                var q = qs[r]; var row = ws.CreateRow(2 + r);
                // Data starts at sheet row index 2, below the title and header, so the first data
                // row is Excel row 3.
                int xr = 3 + r;   // 1-based 行号
                for (int c = 0; c < Cols.Length; c++)
                {
                    var cc = row.CreateCell(c);
                    var h = Cols[c].H;
                    // The break cell references the length cell in its own row, so editing a
                    // length in Excel updates the break. The coefficient is formatted invariantly
                    // to keep a dot decimal: a coefficient of 1.2 in row 3 gives ROUND(1.2*F3,2).
                    if (h == "Φ110 破路(m)") { cc.SetCellFormula($"ROUND({s.Break110.ToString(CultureInfo.InvariantCulture)}*{Fm(iL110)}{xr},2)"); cc.CellStyle = stN; continue; }
                    if (h == "Φ160 破路(m)") { cc.SetCellFormula($"ROUND({s.Break160.ToString(CultureInfo.InvariantCulture)}*{Fm(iL160)}{xr},2)"); cc.CellStyle = stN; continue; }
                    var v = Cols[c].V(q);
                    // int and double go in as numbers, any other value goes in as text, and null
                    // becomes an empty string.
                    if (v is int n) cc.SetCellValue(n);
                    else if (v is double d) cc.SetCellValue(d);
                    else cc.SetCellValue(v?.ToString() ?? "");
                    // A non-empty note gets the rose fill, doubles get the numeric format, and
                    // everything else is centred.
                    cc.CellStyle = h == "备注" ? (string.IsNullOrEmpty(q.Note) ? stL : stW)
                                 : v is double ? stN : st3;
                }
            }

            // 合计行
            var rt = ws.CreateRow(2 + qs.Count); rt.HeightInPoints = 22;
            // The total row sits directly below the last data row, and every cell gets the yellow
            // style even when it has no content.
            for (int c = 0; c < Cols.Length; c++)
            {
                var cc = rt.CreateCell(c); cc.CellStyle = stS;
                var h = Cols[c].H;
                // Column 1 holds the count label. The sum rule covers every "(m)" column not
                // starting with 井 (including break formulas), Φ fittings, tees, couplings, wells
                // and covers, but not saddles. Ten rows give SUM(F3:F12); with no rows no formula
                // is written, because the range would run backwards.
                if (c == 1) cc.SetCellValue($"合计（{qs.Count} 户）");
                else if (qs.Count > 0 && ((h.Contains("(m)") && !h.StartsWith("井")) || (h.Contains("弯头") && h.StartsWith("Φ")) || h.Contains("三通") || h.Contains("直接") || h.Contains("检查井") || h.Contains("井盖")))
                    cc.SetCellFormula($"SUM({Fm(c)}3:{Fm(c)}{2 + qs.Count})");
            }
            // Freezes the first two columns and the first two rows, so number, name, title and
            // header stay visible while scrolling.
            ws.CreateFreezePane(2, 2);

            // 说明页
            var note = wb.CreateSheet("说明");
            var lines = new[]
            {
                "1. 本表由户管通按 CAD 图纸生成：管长取管线标注（如 DN110-21 记 21m），破路 = 系数 × 管长（系数见设置）。",
                "2. 弯头、三通由图形拐角与接点估算，直接(接头) = 向上取整(管长 ÷ 每根管长) + 附加，请按现场核对后直接在本表修改。",
                "3. 改完保存后，在 CAD 里执行 HGW → 签证单(W)，会按本表的数值生成签证单（表中有的户以表为准）。",
                "4. 备注为红底的行：缺干管检查井号、缺化粪池、户名不完整等，需要人工补充。",
                $"5. 生成时间：{DateTime.Now:yyyy-MM-dd HH:mm}",
            };
            for (int i = 0; i < lines.Length; i++) note.CreateRow(i).CreateCell(0).SetCellValue(lines[i]);
            // 30720 is 120 characters at 256 units each.
            note.SetColumnWidth(0, 30720);

            // Makes Excel compute the ROUND and SUM formulas when it opens the file.
            wb.SetForceFormulaRecalculation(true);
            // FileMode.Create overwrites any existing file at path.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            wb.Write(fs);

            // Every style wraps text and centres it vertically; fill -1 means no background
            // colour.
            ICellStyle Style(IFont f, bool border = true, short fill = -1, HorizontalAlignment ha = HorizontalAlignment.Center)
            {
                var st = wb.CreateCellStyle();
                st.SetFont(f); st.Alignment = ha; st.VerticalAlignment = VerticalAlignment.Center; st.WrapText = true;
                if (border)
                {
                    st.BorderLeft = st.BorderRight = st.BorderTop = st.BorderBottom = BorderStyle.Thin;
                }
                if (fill >= 0) { st.FillForegroundColor = fill; st.FillPattern = FillPattern.SolidForeground; }
                return st;
            }
        }

        // ---------------- 汇总表读取（用户修改过的数） ----------------

        public static Dictionary<string, Qty> ReadSummary(string path)
        {
            // The map holds "Seq|Name" for each row, plus a bare name key that is set to null once
            // a name appears twice.
            var map = new Dictionary<string, Qty>();
            // FileShare.ReadWrite lets the workbook be read while another process has it open; the
            // stream is closed once the workbook is loaded.
            IWorkbook wb; using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) wb = WorkbookFactory.Create(fs);
            var ws = wb.GetSheet("工程汇总") ?? wb.GetSheetAt(0);
            var fmt = new DataFormatter(CultureInfo.InvariantCulture);
            // The formatter and evaluator turn each cell, formula cells included, into its
            // displayed text, which the string setters then parse.
            var eval = wb.GetCreationHelper().CreateFormulaEvaluator();

            // 找表头行
            int hdr = -1; var colMap = new Dictionary<int, int>();
            // Scans at most rows 0 to 10. A row counts as the header once its exact trimmed
            // headings include 户名 (Cols index 1); otherwise its partial matches are discarded.
            // Matching by text lets reordered columns still load, and unknown columns are ignored.
            for (int ri = 0; ri <= Math.Min(ws.LastRowNum, 10) && hdr < 0; ri++)
            {
                var row = ws.GetRow(ri); if (row == null) continue;
                for (int c = 0; c < row.LastCellNum; c++)
                {
                    var t = row.GetCell(c)?.ToString()?.Trim();
                    int i = Array.FindIndex(Cols, x => x.H == t);
                    if (i >= 0) colMap[c] = i;
                }
                if (colMap.Values.Contains(1)) hdr = ri; else colMap.Clear();
            }
            // With no header found, the empty map makes Run fall back to the computed quantities.
            if (hdr < 0) return map;

            for (int ri = hdr + 1; ri <= ws.LastRowNum; ri++)
            {
                var row = ws.GetRow(ri); if (row == null) continue;
                // Each row starts from a fresh Qty, so fields whose columns are missing keep their
                // defaults.
                var q = new Qty();
                foreach (var kv in colMap)
                {
                    var setter = Cols[kv.Value].W;
                    if (setter == null) continue;
                    var cell = row.GetCell(kv.Key); if (cell == null) continue;
                    setter(q, fmt.FormatCellValue(cell, eval).Trim());
                }
                // Skips rows without a name and the total row, whose label starts with 合计.
                if (string.IsNullOrEmpty(q.Name) || q.Name.StartsWith("合计")) continue;
                // Two rows named X produce "1|X" and "2|X", but map["X"] becomes null, and Run
                // treats that null as no match.
                map[q.Seq + "|" + q.Name] = q;
                // 名称唯一时再加一份孤立查找（避免重复户名被覆盖为错行）
                if (!map.ContainsKey(q.Name)) map[q.Name] = q; else map[q.Name] = null;
            }
            return map;
        }

        // ---------------- 一键生成 ----------------

        public class Result { public string Dir; public string Summary; public int Docs; public List<string> Files = new(); public List<string> Warnings = new(); }

        /// <summary>
        /// Returns paths, a document count and warnings. The summary is written only when summary
        /// is true, and documents are written only when docs is true.
        /// </summary>
        public static Result Run(Session s, IEnumerable<Hh> hhs, string dir, bool summary, bool docs, Action<string> log = null)
        {
            // Summary always holds the path, even when no workbook is written on this run.
            var res = new Result { Dir = dir, Summary = Path.Combine(dir, SummaryName) };
            Directory.CreateDirectory(dir);
            var list = hhs.ToList();
            // Mains is collected once and shared by the quantity calculation and every sketch.
            var mains = LoadMains(s);
            var qs = Compute(s, list, mains);

            if (summary)
            {
                WriteSummary(res.Summary, qs, s.S, s.S.Village + " 接户管工程量汇总表");
                res.Files.Add(res.Summary);
                log?.Invoke($"已生成 {res.Summary}");
            }

            if (!docs) return res;

            var tpl = string.IsNullOrWhiteSpace(s.S.TemplatePath) ? WordGen.DefaultTemplate : s.S.TemplatePath;
            // A missing template throws after the summary may already have been written.
            if (!File.Exists(tpl)) throw new FileNotFoundException("找不到签证单模板：" + tpl);

            // 以汇总表里用户改过的数为准
            Dictionary<string, Qty> edited = File.Exists(res.Summary) ? ReadSummary(res.Summary) : new();
            // When summary is true the file was just rewritten from qs, so the read-back equals
            // the computed numbers. Keys containing "|" count the table rows.
            if (!summary && edited.Count > 0) log?.Invoke($"按 {SummaryName} 中的数值生成（表中 {edited.Keys.Count(k => k.Contains("|"))} 户）。");

            var dirD = Path.Combine(dir, "签证单");
            var dirP = Path.Combine(dir, "附件简图");
            Directory.CreateDirectory(dirD); Directory.CreateDirectory(dirP);

            // ToDictionary throws if two households share an Id.
            var byId = list.ToDictionary(h => h.Id);
            foreach (var q in qs)
            {
                // Prefers the exact "Seq|Name" row, then a unique name, and otherwise the computed
                // q.
                Qty use = edited.TryGetValue(q.Seq + "|" + q.Name, out var e) && e != null ? e
                        : edited.TryGetValue(q.Name, out e) && e != null ? e : q;
                // The sketch always comes from the drawing household found through the computed
                // q.HhId, because no column carries HhId back from the workbook.
                var sk = Sketch.Build(byId[q.HhId], s.W, mains, s.S);
                var svg = sk.ToSvg(); var png = sk.ToPng(2.2);
                // Characters that are invalid in file names become underscores, and files are
                // named from the edited Seq and name, for example "3-名称.docx".
                var safe = string.Concat(use.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                File.WriteAllText(Path.Combine(dirP, $"{use.Seq}-{safe}.svg"), svg);
                File.WriteAllBytes(Path.Combine(dirP, $"{use.Seq}-{safe}.png"), png);

                var path = Path.Combine(dirD, $"{use.Seq}-{safe}.docx");
                var missed = WordGen.Generate(tpl, path, use.Fields(s.S), svg, png);
                // Placeholders with no data are listed once each, and a non-empty note is reported
                // as a separate warning.
                if (missed.Count > 0) res.Warnings.Add($"{use.Name}：模板占位符无对应数据 " + string.Join("、", missed.Distinct()));
                if (!string.IsNullOrEmpty(use.Note)) res.Warnings.Add($"{use.Name}：{use.Note}");
                res.Files.Add(path); res.Docs++;
            }
            log?.Invoke($"已生成签证单 {res.Docs} 份：{dirD}");
            return res;
        }
    }
}
