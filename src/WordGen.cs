/*
 * Fills a .docx template. The template is copied to the output path and opened as a zip in update
 * mode. Runs split within a paragraph are merged so each {{field}} placeholder becomes continuous
 * text. If {{附件图}} is present and an SVG is given, the sketch is embedded as SVG with a PNG
 * fallback. Finally each placeholder is replaced with its XML-escaped value. Placeholders uses the
 * same merge to list the field names a template uses. Generate returns the keys that had no value.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Text; using System.Text.RegularExpressions;

namespace JieHu
{
    /// <summary>按 Word 模板（.docx 的 {{字段}} 占位符）生成平面位置图签证单。</summary>
    public static class WordGen
    {
        // 附件图尺寸（EMU，约 173.6mm×120.7mm）
        public const long ImgCx = 6248400L, ImgCy = 4343400L;

        /// <summary>默认的签证单模板：本 dll 所在文件夹下 Templates 子目录里的 .docx 文件。</summary>
        public static string DefaultTemplate => Path.Combine(Path.GetDirectoryName(typeof(WordGen).Assembly.Location) ?? "", "Templates", "签证单模板.docx");
        /// <summary>
        /// The ampersand is replaced first so the entities added by the later replacements are not
        /// escaped twice. A null input becomes an empty string.
        /// </summary>
        internal static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        public static List<string> Placeholders(string template)
        {
            using (var z = ZipFile.OpenRead(template))
            {
                var xml = MergeRuns(Read(z.GetEntry("word/document.xml")));
                // Plain strips every tag, so placeholders that MergeRuns left split across tags
                // are still found. Names are returned untrimmed, while Generate trims keys before
                // lookup.
                return Regex.Matches(Plain(xml), @"\{\{([^{}]+)\}\}").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
            }
        }
        static string Read(ZipArchiveEntry e) { using (var r = new StreamReader(e.Open(), Encoding.UTF8)) return r.ReadToEnd(); }
        /// <summary>
        /// Any existing entry is deleted and a new one created, so the content is fully rewritten.
        /// The text is written as UTF-8 without a BOM.
        /// </summary>
        static void Write(ZipArchive z, string name, string text) { z.GetEntry(name)?.Delete(); using (var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text); }
        static void WriteBytes(ZipArchive z, string name, byte[] data) { z.GetEntry(name)?.Delete(); using (var w = z.CreateEntry(name).Open()) w.Write(data, 0, data.Length); }
        static string Plain(string xml) => Regex.Replace(xml, @"<[^>]+>", "");

        /// <summary>模板里 {{字段}} 经常被 WPS 或 MSWord 拆成多个 &lt;w:t&gt;，直接替换碰不到。这里先在同一个段落内把相邻的 &lt;w:t&gt; 拼起来，再做替换。</summary>
        static string MergeRuns(string xml) => Regex.Replace(xml, @"<w:p[ >](?:(?!<w:p[ >]).)*?</w:p>", m =>
        {
            // Paragraphs with fewer than two text runs cannot contain a split placeholder and are
            // returned unchanged.
            var body = m.Value; var ms = Regex.Matches(body, @"(<w:t(?: [^>]*)?>)([^<]*)(</w:t>)"); if (ms.Count < 2) return body;
            var all = string.Concat(ms.Cast<Match>().Select(t => t.Groups[2].Value)); if (!all.Contains("{{")) return body;
            // For example, runs "{{户" and "名}}" have 2 opening and 0 closing braces in the first
            // run, so that paragraph is merged.
            if (!ms.Cast<Match>().Any(t => { var s = t.Groups[2].Value; return s.Count(c => c == '{') != s.Count(c => c == '}'); })) return body; // 没有哪段括号不配对 → 没被拆断
            int i = 0;
            // All the paragraph's text goes into the first `<w:t>` with space preserved, and the
            // other `<w:t>` elements are emptied. The whole paragraph's text therefore takes the
            // first run's formatting.
            return Regex.Replace(body, @"(<w:t(?: [^>]*)?>)([^<]*)(</w:t>)", t => i++ == 0 ? "<w:t xml:space=\"preserve\">" + all + "</w:t>" : "<w:t></w:t>");
        }, RegexOptions.Singleline);

        /// <summary>
        /// Builds an inline drawing of fixed size ImgCx × ImgCy. The blip embeds the PNG and
        /// carries an SVG extension that points at the second relationship id.
        /// </summary>
        static string ImageRun(string rPng, string rSvg, int id, string name)
        {
            return "<w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">" +
                $"<wp:extent cx=\"{ImgCx}\" cy=\"{ImgCy}\"/><wp:docPr id=\"{id}\" name=\"{Esc(name)}\"/>" +
                "<wp:cNvGraphicFramePr><a:graphicFrameLocks xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>" +
                "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
                "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
                "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
                $"<pic:nvPicPr><pic:cNvPr id=\"{id}\" name=\"{Esc(name)}.svg\"/><pic:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></pic:cNvPicPr></pic:nvPicPr>" +
                "<pic:blipFill>" + $"<a:blip r:embed=\"{rPng}\"><a:extLst><a:ext uri=\"{{96DAC541-7B7A-43D3-8B79-37D633B846F1}}\"><asvg:svgBlip xmlns:asvg=\"http://schemas.microsoft.com/office/drawing/2016/SVG/main\" r:embed=\"{rSvg}\"/></a:ext></a:extLst></a:blip>" + "<a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
                $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{ImgCx}\" cy=\"{ImgCy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>" +
                "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r>";
        }

        /// <summary>复制模板，替换 {{字段}}，并把 {{附件图}} 换成内嵌的 SVG（带 PNG 回退）；返回模板中有但没有取值的字段。</summary>
        public static List<string> Generate(string template, string output, Dictionary<string, string> fields, string svg, byte[] png)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            // Any existing file at the output path is overwritten.
            File.Copy(template, output, true);
            var missing = new List<string>();
            using (var z = ZipFile.Open(output, ZipArchiveMode.Update))
            {
                var xml = MergeRuns(Read(z.GetEntry("word/document.xml")));
                // The image is added only if the placeholder is continuous after merging and an
                // SVG was given. Otherwise {{附件图}} goes through the general replacement below, and
                // it is reported as missing unless fields contains it.
                if (xml.Contains("{{附件图}}") && svg != null)
                {
                    var rels = Read(z.GetEntry("word/_rels/document.xml.rels"));
                    // Pick the first pair of unused rIds from 900 upward: the PNG takes the first,
                    // the SVG the next number.
                    int n = 900; while (rels.Contains($"Id=\"rId{n}\"") || rels.Contains($"Id=\"rId{n + 1}\"")) n++;
                    var rPng = "rId" + n; var rSvg = "rId" + (n + 1);
                    rels = rels.Replace("</Relationships>",
                        $"<Relationship Id=\"{rPng}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/hg_sketch.png\"/>" +
                        $"<Relationship Id=\"{rSvg}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/hg_sketch.svg\"/></Relationships>");
                    Write(z, "word/_rels/document.xml.rels", rels);
                    WriteBytes(z, "word/media/hg_sketch.png", png);
                    WriteBytes(z, "word/media/hg_sketch.svg", new UTF8Encoding(false).GetBytes(svg));
                    var ct = Read(z.GetEntry("[Content_Types].xml"));
                    // Default content types for png and svg are added only if the template does
                    // not already declare those extensions.
                    if (!Regex.IsMatch(ct, "Extension=\"png\"", RegexOptions.IgnoreCase)) ct = ct.Replace("</Types>", "<Default Extension=\"png\" ContentType=\"image/png\"/></Types>");
                    if (!Regex.IsMatch(ct, "Extension=\"svg\"", RegexOptions.IgnoreCase)) ct = ct.Replace("</Types>", "<Default Extension=\"svg\" ContentType=\"image/svg+xml\"/></Types>");
                    Write(z, "[Content_Types].xml", ct);
                    // 只替换 {{附件图}} 所在的那一个 <w:r>…</w:r>，段内其它 run 原样保留
                    xml = Regex.Replace(xml, @"<w:r(?: [^>]*)?>(?:(?!</w:r>).)*?\{\{附件图\}\}(?:(?!</w:r>).)*?</w:r>",
                        ImageRun(rPng, rSvg, 9001, (fields.TryGetValue("户名", out var hh) ? hh : "") + " 接户管平面位置图"), RegexOptions.Singleline);
                }
                // The pattern excludes < and >, so a placeholder still split across tags is not
                // matched and stays in the output as it is.
                xml = Regex.Replace(xml, @"\{\{([^{}<>]+)\}\}", m =>
                {
                    var key = m.Groups[1].Value.Trim();
                    if (fields.TryGetValue(key, out var v)) return Esc(v);
                    // A placeholder with no value is removed from the text. Its key is added to
                    // missing once for each occurrence, so a key that appears twice is listed
                    // twice.
                    missing.Add(key); return "";
                });
                Write(z, "word/document.xml", xml);
            }
            return missing;
        }
    }
}
