using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace JieHu.Tests
{
    public class OutputTests
    {
        static string Part(string docx, string name)
        {
            using (var z = ZipFile.OpenRead(docx))
            {
                var e = z.GetEntry(name); if (e == null) return null;
                using (var r = new StreamReader(e.Open())) return r.ReadToEnd();
            }
        }

        [Fact]
        public void RunWritesSummaryAndFilledSignOffSheet()
        {
            var d = new Drawing();
            d.House("1号", 0); d.House("2号", 20);
            d.Main(("W1", 4), ("W2", 24));
            var s = d.Session;
            s.Scan(null);
            var dir = Path.Combine(Path.GetTempPath(), "hg" + System.Guid.NewGuid().ToString("N"));
            var res = Output.Run(s, s.M.Ordered.Take(1), dir, true, true);
            Assert.True(File.Exists(Path.Combine(dir, Output.SummaryName)));
            var doc = Assert.Single(res.Files.Where(f => f.EndsWith(".docx")));
            var xml = Part(doc, "word/document.xml");
            Assert.DoesNotContain("{{", xml);
            Assert.Contains("1号", xml);
            Assert.Contains("青石镇柳溪村W1", xml);
            Assert.Contains("hg_sketch.png", Part(doc, "word/_rels/document.xml.rels"));
            Assert.NotNull(Part(doc, "word/media/hg_sketch.svg"));
        }
    }
}
