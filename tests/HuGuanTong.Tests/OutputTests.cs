/*
 * Tests the output step, where Output.Run writes the summary workbook and, when asked, one filled
 * sign-off .docx per household together with its sketch files. Most tests build the same
 * two-household village, scan it, and then read the results back, using ZipFile for the .docx
 * parts and NPOI for the workbook. The tests cover the summary's layout and formulas, and a second
 * run that reads a hand-edited summary. They also check that the summary is already written when a
 * missing template fails the run. The rest check fitting counts from Qty, summary keys for
 * repeated names, and placeholder filling in WordGen.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NPOI.SS.UserModel;
using Xunit;

namespace JieHu.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// Returns one entry of the zip-packed .docx as text, or null when that entry is absent, so
        /// tests can inspect the body, the relationships and the media separately.
        /// </summary>
        static string Part(string docx, string name)
        {
            using (var z = ZipFile.OpenRead(docx))
            {
                var e = z.GetEntry(name); if (e == null) return null;
                using (var r = new StreamReader(e.Open())) return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Only a unique path under the temp folder is built here and nothing is created. Some
        /// tests use it as a directory for Output.Run, and others append an extension and use it as
        /// a file path.
        /// </summary>
        static string NewDir() => Path.Combine(Path.GetTempPath(), "hg" + System.Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The second house is given lengths of 10.5 and 20, and the two mains are named W1 and W2.
        /// Scan(null) scans the whole drawing, and the summary test expects 1号 to land on W1 and 2号
        /// on W2.
        /// </summary>
        static Session Village(Drawing d)
        {
            d.House("1号", 0); d.House("2号", 20, 10.5, 20);
            d.Main(("W1", 4), ("W2", 24));
            var s = d.Session;
            s.Scan(null);
            return s;
        }
        /// <summary>
        /// WorkbookFactory reads the whole workbook from the stream, so the file can be closed and
        /// later overwritten while the workbook is still in use.
        /// </summary>
        static IWorkbook Open(string p) { using (var fs = File.OpenRead(p)) return WorkbookFactory.Create(fs); }

        [Fact]
        public void RunWritesSummaryAndFilledSignOffSheet()
        {
            var s = Village(new Drawing());
            var dir = NewDir();
            // Only the first household is passed, so exactly one .docx is expected, while the
            // summary still covers the whole model.
            var res = Output.Run(s, s.M.Ordered.Take(1), dir, true, true);
            Assert.True(File.Exists(Path.Combine(dir, Output.SummaryName)));
            var doc = Assert.Single(res.Files, f => f.EndsWith(".docx"));
            var xml = Part(doc, "word/document.xml");
            // No "{{" is left, which means every placeholder in the template body was replaced.
            Assert.DoesNotContain("{{", xml);
            Assert.Contains("1号", xml);
            Assert.Contains("青石镇柳溪村W1", xml);
            // The sketch is linked through the relationships part as a PNG, and the SVG is also
            // stored under word/media.
            Assert.Contains("hg_sketch.png", Part(doc, "word/_rels/document.xml.rels"));
            Assert.NotNull(Part(doc, "word/media/hg_sketch.svg"));
            // Loose copies of the sketch are also written to 附件简图, named by sequence and household
            // name, which gives 1-1号 here.
            Assert.True(File.Exists(Path.Combine(dir, "附件简图", "1-1号.svg")) && File.Exists(Path.Combine(dir, "附件简图", "1-1号.png")));
        }

        [Fact]
        public void SummaryHasTitleRowsBreakFormulasTotalsAndNotes()
        {
            var s = Village(new Drawing());
            var dir = NewDir();
            Output.Run(s, s.M.Ordered, dir, true, false);
            var wb = Open(Path.Combine(dir, Output.SummaryName));
            var ws = wb.GetSheet("工程汇总");
            // NPOI's ToString returns a formula cell's formula text rather than its value, which
            // is why the assertions below compare against "ROUND(…)" and "SUM(…)".
            string C(int r, int c) => ws.GetRow(r).GetCell(c).ToString();
            Assert.Equal("青石镇柳溪村 接户管工程量汇总表", C(0, 0));
            Assert.Equal(("户名", "Φ110 破路(m)"), (C(1, 1), C(1, 6)));
            // Row 0 holds the title and row 1 the header, so data starts at row index 2, which is
            // Excel row 3. Column index 5 (F) holds the DN110 length.
            Assert.Equal(("1", "1号", "青石镇柳溪村W1", "W1", "10=10", "10"), (C(2, 0), C(2, 1), C(2, 2), C(2, 3), C(2, 4), C(2, 5)));
            Assert.Equal(("2号", "W2", "10.5"), (C(3, 1), C(3, 3), C(3, 5)));
            // The Φ110 column is a live formula on F3, so for 1号 it gives 0.51 × 10 = 5.1 and
            // follows any edit to F3.
            Assert.Equal(("ROUND(0.51*F3,2)", "4", "1"), (C(2, 6), C(2, 10), C(2, 21)));
            // The totals row follows the last data row and sums F3:F4 over the two households.
            Assert.Equal(("合计（2 户）", "SUM(F3:F4)"), (C(4, 1), C(4, 5)));
            Assert.NotNull(wb.GetSheet("说明"));
        }

        [Fact]
        public void SecondRunKeepingTheSummaryUsesItsHandEdits()
        {
            var s = Village(new Drawing());
            var dir = NewDir();
            Output.Run(s, s.M.Ordered, dir, true, false);
            var path = Path.Combine(dir, Output.SummaryName);
            var wb = Open(path);
            // Overwrites 1号's DN110 length (F3) with 11.25 and saves the workbook over the
            // generated file.
            wb.GetSheet("工程汇总").GetRow(2).GetCell(5).SetCellValue(11.25);
            using (var fs = File.Create(path)) wb.Write(fs);
            // This run passes false then true, so it keeps the edited summary, and the document
            // picks up 11.25 instead of the scanned 10.
            var res = Output.Run(s, s.M.Ordered, dir, false, true);
            Assert.Contains("11.25", Part(res.Files.First(f => f.EndsWith("1-1号.docx")), "word/document.xml"));
        }

        [Fact]
        public void MissingTemplateFailsAfterTheSummaryIsWritten()
        {
            var s = Village(new Drawing());
            s.S.TemplatePath = "/nowhere/签证单.docx";
            var dir = NewDir();
            // The template path points nowhere, so generating the documents throws, but the
            // summary check below shows it was written before the template was looked up.
            var ex = Assert.Throws<FileNotFoundException>(() => Output.Run(s, s.M.Ordered, dir, true, true));
            Assert.Equal("找不到签证单模板：/nowhere/签证单.docx", ex.Message);
            Assert.True(File.Exists(Path.Combine(dir, Output.SummaryName)));
        }

        [Fact]
        public void QtyCountsBendsTeesOutletElbowsAndCouplings()
        {
            var d = new Drawing();
            var a = d.House("1号", 0);
            // The default DN110 pipe is erased, so only the hand-drawn polylines below make up the
            // DN110 run. Colour 4 is the DN110 colour used throughout these tests.
            d.Erase(a.Pipe110);
            // DN110 from the house with a 90° and a 45° turn to the septic tank, and a branch from a
            // second outlet joining it halfway (a tee).
            d.Pline(d.PipeL, false, 4, 10, 6, 13, 6, 13, 9, 16, 12, 20, 12, 20, 5);
            d.Pline(d.PipeL, false, 4, 10, 1, 13, 1, 13, 6);
            d.Main(("W1", 4));
            var s = d.Session; s.Scan(null);
            // Qty.From combines the household's model, the mains read by Output.LoadMains and the
            // settings.
            var q = Qty.From(s.M.Of(Drawing.Hid(a.Name)), Output.LoadMains(s), s.S);
            // Bends: 90 at (13,6), 45 at (13,9) and (16,12), 90 at (20,12); branch 90 at (13,1);
            // plus one 90° outlet elbow for each of the two DN110 starts.
            Assert.Equal((2, 5, 1, 4), (q.E45_110, q.E90_110, q.Tee110, q.Cpl110));
            // On the DN160 side there are no 45° bends or tees, there are three couplings and one
            // well, and the household joins node W1 with no note.
            Assert.Equal((0, 0, 3, 1, "W1", ""), (q.E45_160, q.Tee160, q.Cpl160, q.Wells, q.Node, q.Note));
        }

        [Fact]
        public void SummaryKeysOfARepeatedNameAreSeqAndNameOnly()
        {
            var path = Path.Combine(NewDir() + ".xlsx");
            // Two entries share the name 楼下 and one entry has a unique name.
            Output.WriteSummary(path, new List<Qty> { new Qty { Seq = 1, Name = "楼下", L110 = 3 }, new Qty { Seq = 2, Name = "楼下", L110 = 4 }, new Qty { Seq = 3, Name = "5号", L110 = 5 } }, new JhSettings(), "t");
            var map = Output.ReadSummary(path);
            // A repeated name is keyed as "seq|name", while a unique name is keyed by the name
            // alone.
            Assert.Equal((3.0, 4.0, 5.0), (map["1|楼下"].L110, map["2|楼下"].L110, map["5号"].L110));
            // The bare repeated name gives null, so an ambiguous name never picks either row.
            Assert.Null(map["楼下"]);
        }

        [Fact]
        public void PlaceholdersSplitAcrossRunsAreFilledAndUnknownOnesReported()
        {
            var tpl = NewDir() + ".docx";
            // A minimal template with only document.xml. The {{户名}} placeholder is split over two
            // w:r runs, and the second run carries bold formatting.
            using (var z = ZipFile.Open(tpl, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("word/document.xml").Open()))
                    w.Write("<w:document xmlns:w=\"w\"><w:body><w:p><w:r><w:t>户主：{{户</w:t></w:r><w:r><w:rPr><w:b/></w:rPr><w:t>名}} {{无此项}}</w:t></w:r></w:p></w:body></w:document>");
            var outp = NewDir() + ".docx";
            // The return value lists the placeholders that had no value. The two trailing
            // arguments are left null.
            var missed = WordGen.Generate(tpl, outp, new Dictionary<string, string> { ["户名"] = "张三" }, null, null);
            Assert.Equal(new[] { "无此项" }, missed);
            // The split placeholder is filled in, and the space that followed it in the second run
            // survives.
            Assert.Contains("户主：张三 ", Part(outp, "word/document.xml"));
        }
    }
}
