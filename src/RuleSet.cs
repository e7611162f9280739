/*
 * Turns drawing entities into features and sorts them into field kinds using one rule per kind.
 * Effective picks the custom rules from settings or builds defaults with FromLayers. Scan reads
 * model space into Feat objects, and Classify tests each kind in the fixed Order, where the first
 * match wins. Counts tallies only results that are not flagged. The XML helpers store and copy
 * rule lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace JieHu
{
    // 识别规则："图层 + 类型 + 文字"组合规则。
    // 每类要素一条规则，可 AND 组合：先看图层/类型 → 再看文字 → (可选)面积。
    // 当 JhSettings.CustomRules 里有自定义规则时，识别/扫描/过滤都用自定义的。
    public class RuleSet
    {
        public List<FieldRule> Rules = new List<FieldRule>();

        /// <summary>
        /// First throws if no rule has this kind, so Classify and Counts need a rule for every kind
        /// in Order; with duplicates, only the first one is used.
        /// </summary>
        public FieldRule this[FieldKind k] => Rules.First(r => r.Kind == k);

        // ---------- 三层识别（图层+类型 → 文字 → 可选数值） ----------
        // 识别顺序
        static readonly FieldKind[] Order = { FieldKind.Label, FieldKind.Name, FieldKind.Well, FieldKind.Septic, FieldKind.House, FieldKind.Pipe };

        // 初步认定：按顺序先看图层/类型匹配，再看文字匹配。
        public FieldKind? Classify(Feat f, out bool bad)
        {
            bad = false;
            foreach (var k in Order)
            {
                var r = this[k];
                if (!r.MatchBase(f)) continue;            // 图层/类型不匹配
                if (r.MatchText(f)) return k;             // 文字匹配
                // Label fallback: text that starts with the prefix but fails the pattern is still
                // a Label, with bad set; an empty Prefix turns this off.
                if (k == FieldKind.Label && r.Prefix != "" && f.Text.TrimStart().StartsWith(r.Prefix, StringComparison.OrdinalIgnoreCase))
                { bad = true; return k; }                 // 文字是标注前缀(DN)但内容不规范 → 认定但标疑
            }
            return null;
        }

        // 图层过滤：只有当所有启用的规则都启用了图层过滤时才收窄候选；
        // 否则不做图层过滤（返回 null）。
        public HashSet<string> LayerFilter()
        {
            var enabled = Rules.Where(r => r.Enabled).ToList();
            // A null result means no layer narrowing, because narrowing would drop candidates for
            // a rule that is not layer-bound; disabled rules are ignored, and with none enabled an
            // empty set is returned.
            if (enabled.Any(r => !r.UseLayer || r.Layers.Count == 0)) return null;
            return new HashSet<string>(enabled.SelectMany(r => r.Layers), StringComparer.OrdinalIgnoreCase);
        }

        // 把 JhSettings 的"图层/类型"配置映射成内置规则集（用作未定制规则时的默认）
        public static RuleSet FromLayers(JhSettings s)
        {
            var rs = new RuleSet();
            FieldRule eq(FieldKind k, List<string> layers, params string[] types)
            {
                // The layer list is copied so later rule edits leave the settings list untouched;
                // a null list becomes an empty one.
                var r = new FieldRule { Kind = k, Layers = new List<string>(layers ?? new List<string>()), Types = types.ToList() };
                rs.Rules.Add(r);
                return r;
            }

            // 管径标签：DN开头
            var lab = eq(FieldKind.Label, s.LabelLayers, "文字");
            lab.UseText = true;
            lab.TextPattern = s.LabelRegex;
            lab.Prefix = "DN";

            // 检查井编号
            var nm = eq(FieldKind.Name, s.NameLayers, "文字");
            nm.UseText = true;
            nm.TextPattern = s.NameRegex;

            eq(FieldKind.Well,   s.WellLayers,   "块", "圆");
            var sp = eq(FieldKind.Septic, s.SepticLayers, "闭合线"); sp.UseArea = true;
            sp.AreaMin = 0.2000001; sp.AreaMax = 60;
            var hs = eq(FieldKind.House, s.HouseLayers, "闭合线"); hs.UseArea = true; hs.AreaMin = 8; hs.AreaMax = s.HouseMaxArea;
            eq(FieldKind.Pipe,   s.PipeLayers,   "线", "闭合线");
            return rs;
        }

        // 当前生效规则：开启自定义且有规则就用规则；否则用图层映射
        public static RuleSet Effective(JhSettings s) =>
            s.HasCustomRules ? new RuleSet { Rules = s.CustomRules } : FromLayers(s);

        // 扫描图纸实体为要素集合
        public static List<Feat> Scan(Database db, Transaction tr)
        {
            var layers = Feat.Layers(db, tr);
            var list = new List<Feat>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Only direct model-space entities are read; entities for which Feat.Of returns null
            // are skipped.
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) continue;
                var f = Feat.Of(e, tr, layers); if (f != null) list.Add(f);
            }
            return list;
        }

        // 各类要素计数
        public Dictionary<FieldKind, int> Counts(IEnumerable<Feat> all)
        {
            var d = Order.ToDictionary(k => k, k => 0);
            foreach (var f in all)
            {
                var k = Classify(f, out bool bad);
                // Flagged labels are left out of the counts.
                if (k != null && !bad) d[k.Value]++;
            }
            return d;
        }

        // 序列化（XML）
        public static string ToXml(List<FieldRule> r)
        {
            var xs = new XmlSerializer(typeof(List<FieldRule>));
            using (var sw = new StringWriter())
            {
                xs.Serialize(sw, r);
                return sw.ToString();
            }
        }

        public static List<FieldRule> FromXml(string xml)
        {
            var xs = new XmlSerializer(typeof(List<FieldRule>));
            using (var sr = new StringReader(xml))
                return (List<FieldRule>)xs.Deserialize(sr);
        }

        // 深拷贝：以 XML 往返克隆规则集。
        public RuleSet Clone()
        {
            // Serializing and then deserializing gives new lists, so the clone shares none with
            // the original; only members the XmlSerializer writes are copied.
            var xs = new XmlSerializer(typeof(List<FieldRule>));
            using (var sw = new StringWriter())
            {
                xs.Serialize(sw, Rules);
                using (var sr = new StringReader(sw.ToString()))
                    return new RuleSet { Rules = (List<FieldRule>)xs.Deserialize(sr) };
            }
        }
    }
}
