/*
 * Tests of ledger import and export and of rewriting labels from the ledger. Book writes a
 * workbook with NPOI to a fresh temp .xlsx: an optional band row 0, header row 1, and one data row
 * per household from row 2 on. Village pairs such a ledger with a two-house drawing and scans it.
 * Each test loads the workbook with LoadExcel before calling UseExcel or Export, and checks
 * matched rows, problems, stored metadata or the written sheets.
 */
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace JieHu.Tests
{
    public class LedgerTests
    {
        /// <summary>A ledger: band row (110 / 160 over the 管长 columns), header row, one row a household.</summary>
        static string Book(string[] band, string[] head, params object[][] rows)
        {
            var wb = new XSSFWorkbook(); var sh = wb.CreateSheet("台账");
            // Doubles become numeric cells and any other non-null value is written as a string;
            // null leaves the cell absent, which is how blank band cells are made.
            void Row(int i, object[] v) { var r = sh.CreateRow(i); for (int c = 0; c < v.Length; c++) if (v[c] is double x) r.CreateCell(c).SetCellValue(x); else if (v[c] != null) r.CreateCell(c).SetCellValue((string)v[c]); }
            // With band null no row 0 is written, yet the header still goes to row 1.
            if (band != null) Row(0, band);
            Row(1, head);
            for (int i = 0; i < rows.Length; i++) Row(2 + i, rows[i]);
            var p = Path.Combine(Path.GetTempPath(), "hg" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            using (var fs = File.Create(p)) wb.Write(fs);
            return p;
        }
        /// <summary>
        /// Puts the 110 and 160 titles over columns 2 and 3, one above each 管长 header, so column 2
        /// holds DN110 length and column 3 DN160.
        /// </summary>
        static readonly string[] Band = { null, null, "Φ110 接户管", "Φ160 接户管" }, Head = { "序号", "编号", "管长", "管长" };

        static (Drawing d, Drawing.Household a, Drawing.Household b, string xl) Village(double a110 = 12, double b110 = 10)
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            // Three rows: 1号, a name with extra text around 2, and 9号, which has no house in the
            // drawing. a's DN110 ledger length defaults to 12, against the drawing's 10.
            var xl = Book(Band, Head, new object[] { "1", "1号", a110, 18.0 }, new object[] { "2", "楼下 2 号", b110, 18.0 }, new object[] { "3", "9号", 5.0, 6.0 });
            d.Session.Scan(null);
            return (d, a, b, xl);
        }

        [Fact]
        public void ImportMatchesNamesAndKeepsMetaAndPathInTheDrawing()
        {
            var (d, a, b, xl) = Village();
            var res = d.Session.LoadExcel(xl);
            // 2 of the 3 rows match, so 楼下 2 号 is taken as 2号 and only 9号 is missing.
            Assert.Equal((2, 3), (res.Matched, res.Rows));
            Assert.Equal(new[] { "9号" }, res.Missing);
            Assert.Equal(xl, d.Session.XlPath);
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                // The ledger values are read back from the drawing's database inside a
                // transaction, so they are kept in the drawing.
                var meta = Nod.LoadMeta(tr, d.Db);
                Assert.Equal((true, 12.0, 18.0), (meta[Drawing.Hid(a.Name)].HasXl, meta[Drawing.Hid(a.Name)].Xl110, meta[Drawing.Hid(a.Name)].Xl160));
                Assert.True(meta[Drawing.Hid(b.Name)].HasXl);
                tr.Commit();
            }
            Assert.Contains("DN110 图10≠表12", d.Session.M.Of(Drawing.Hid(a.Name)).Problems);
        }

        [Fact]
        public void WorkbookWithoutANumberHeaderIsRefused()
        {
            var d = new Drawing(); d.House("1号", 0);
            // The header has 户名 where 编号 is looked for, so the load throws.
            var xl = Book(Band, new[] { "序号", "户名", "管长", "管长" }, new object[] { "1", "1号", 10.0, 18.0 });
            var ex = Assert.ThrowsAny<System.Exception>(() => d.Session.LoadExcel(xl));
            Assert.Equal("没有找到表头“编号”列", ex.Message);
        }
    
        static IWorkbook Open(string p) { using (var fs = File.OpenRead(p)) return WorkbookFactory.Create(fs); }
        /// <summary>
        /// Gives null rather than throwing when the row or cell was never created.
        /// </summary>
        static string Cell(ISheet sh, int r, int c) => sh.GetRow(r)?.GetCell(c)?.ToString();

        [Fact]
        public void ExportWritesStatisticsProblemsAndTheSyncedLedger()
        {
            var (d, a, b, xl) = Village();
            var s = d.Session;
            s.LoadExcel(xl);
            s.Confirm(Drawing.Hid(a.Name));      // decided by the drawing: 10 against the ledger's 12
            var outp = Path.ChangeExtension(xl, ".out.xlsx");
            ExcelIO.Export(s.M, outp, s.XlPath, s.S);
            var wb = Open(outp);
            var st = wb.GetSheet("接户统计");
            // Row 1 is a's: confirmed, decided by the drawing, and in column 14 a difference of
            // -2, the drawing's 10 less the ledger's 12.
            Assert.Equal(("1号", "已确认", "以图为准", "-2"), (Cell(st, 1, 1), Cell(st, 1, 2), Cell(st, 1, 3), Cell(st, 1, 14)));
            Assert.Equal(("2号", "建议"), (Cell(st, 2, 1), Cell(st, 2, 2)));
            Assert.NotNull(wb.GetSheet("问题清单"));
            var sync = wb.GetSheet("同步后原表");
            // In the synced copy, row 2 is a's ledger row: its DN110 length becomes 10 and column
            // 4 records the change.
            Assert.Equal(("10", "以图为准：DN110 12→10"), (Cell(sync, 2, 2), Cell(sync, 2, 4)));
            Assert.Equal(("10", null), (Cell(sync, 3, 2), Cell(sync, 3, 4)));   // not confirmed: as it was
        }

        [Fact]
        public void UseLedgerRewritesASingleLabelAndConfirmsByTheLedger()
        {
            // b's ledger DN110 is 11.5, against its single label DN110-10.
            var (d, a, b, xl) = Village(b110: 11.5);
            var s = d.Session;
            s.LoadExcel(xl);
            // The second argument chooses among several labels of one diameter; null is enough
            // here, since b has one DN110 label.
            var msgs = s.UseExcel(Drawing.Hid(b.Name), null);
            Assert.Equal("DN110-10 → DN110-11.5", msgs[0]);
            var h = s.M.Of(Drawing.Hid(b.Name));
            // Decision 表 records that the ledger won: the new length becomes b's DN110 total and
            // the label is locked.
            Assert.Equal((HhStatus.Confirmed, "表", 11.5), (h.M.Status, h.M.Decision, h.S110));
            Assert.True(d.TagOf(b.Label110).Locked);
        }

        [Fact]
        public void UseLedgerCreatesAMissingLabelAndSkipsWhenNoLabelIsPicked()
        {
            var d = new Drawing();
            var a = d.House("1号", 0);
            d.Text(d.PipeL, "DN110-2", 15, 2.8);                          // two DN110 labels on a
            var b = d.House("2号", 20);
            d.Erase(b.Label160);                                          // b has no DN160 label
            var xl = Book(Band, Head, new object[] { "1", "1号", 15.0, 18.0 }, new object[] { "2", "2号", 10.0, 18.0 });
            var s = d.Session; s.Scan(null); s.LoadExcel(xl);
            // b has no DN160 label, so one is created from the ledger's 18 and b is confirmed.
            var made = s.UseExcel(Drawing.Hid(b.Name), null);
            Assert.Equal("新建标注 DN160-18（请移到对应管线旁）", made.Single());
            Assert.Equal((18.0, HhStatus.Confirmed), (s.M.Of(Drawing.Hid(b.Name)).S160, s.M.Of(Drawing.Hid(b.Name)).M.Status));
            // a has two DN110 labels and the chooser returns null, so that diameter is skipped and
            // a stays unconfirmed.
            var skipped = s.UseExcel(Drawing.Hid(a.Name), (dn, labs) => null);
            Assert.Equal(new[] { "DN110 有 2 个标注，未选择要调整的标注，跳过", "未全部改完，本户保持未确认" }, skipped);
            Assert.Equal(HhStatus.Suggested, s.M.Of(Drawing.Hid(a.Name)).M.Status);
        }

        [Fact]
        public void BandsSpanningColumnsDuplicateNamesAndTheTolerance()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            // 160 band first and spanning two columns; the first 管长 under each band counts.
            var xl = Book(new[] { null, null, "DN160", null, "DN110" }, new[] { "序号", "编号", "管长", "管长", "管长" },
                new object[] { "1", "1号", 18.0, 99.0, 10.04 }, new object[] { "2", "2号", 18.0, 99.0, 10.0 }, new object[] { "3", "2号", 1.0, 1.0, 1.0 });
            var x = ExcelIO.Load(xl);
            // The DN160 band at column 2 also covers the blank band cell at column 3, so its first
            // 管长 is column 2, and the DN110 band's is column 4.
            Assert.Equal((2, 4, 3), (x.Col160, x.Col110, x.Rows.Count));
            var s = d.Session; s.Scan(null); s.LoadExcel(xl);
            var ha = s.M.Of(Drawing.Hid(a.Name)); var hb = s.M.Of(Drawing.Hid(b.Name));
            Assert.Empty(ha.Problems);                                      // 10 against 10.04: within 0.05
            Assert.Equal((true, 10.0), (hb.M.XlDup, hb.M.Xl110));            // the first of the repeated rows
            Assert.Contains("表中重复", hb.Problems);
        }
    }
}
