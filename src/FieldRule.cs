using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace JieHu
{
    /// <summary>
    /// 一类要素的识别规则：图层/类型/颜色（基本）→ 文字格式、排除文字 → 面积、字高（可选数值）。
    /// 列表为空的特征不限制；字段公开，随 JhSettings.CustomRules 以 XML 存取。
    /// </summary>
    public class FieldRule
    {
        public FieldKind Kind;
        public bool Enabled = true;
        public bool UseLayer = true;
        public List<string> Layers = new List<string>();
        public bool UseType = true;
        public List<string> Types = new List<string>();
        public bool UseColor;
        public List<int> Colors = new List<int>();
        public bool UseText;
        public string TextPattern = "";
        public string Prefix = "";          // 标注前缀（DN）：有前缀但不合格式的文字记为疑似标注
        public bool UseExclude;
        public string Exclude = "";         // 分号分隔，整段等于的文字不算
        public bool UseArea;
        public double AreaMin, AreaMax;     // AreaMax = 0 不限
        public bool UseHeight;
        public double HeightMin, HeightMax; // HeightMax = 0 不限
        public List<string> Samples = new List<string>();

        [XmlIgnore] public string Name => Title(Kind);

        public static string Title(FieldKind k)
        {
            switch (k)
            {
                case FieldKind.Pipe: return "接户管";
                case FieldKind.Label: return "管线标注";
                case FieldKind.Name: return "户名";
                case FieldKind.House: return "房屋";
                case FieldKind.Septic: return "化粪池";
                default: return "检查井";
            }
        }

        static bool In<T>(bool use, List<T> l, T v) => !use || l.Count == 0 || l.Contains(v);

        /// <summary>基本特征：启用，且图层、类型、颜色相符。</summary>
        public bool MatchBase(Feat f) =>
            Enabled && (!UseLayer || Layers.Count == 0 || Layers.Contains(f.Layer, StringComparer.OrdinalIgnoreCase))
            && In(UseType, Types, f.Type) && In(UseColor, Colors, f.Color);

        string[] Excluded => Exclude.Split(new[] { ';', '；' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

        /// <summary>文字合不合格式；格式解析不了（如括号没写完）就不合任何文字。</summary>
        static bool Fits(string t, string pattern)
        {
            try { return Regex.IsMatch(t, pattern, RegexOptions.IgnoreCase); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>文字格式、排除文字，再看面积、字高。</summary>
        public bool MatchText(Feat f)
        {
            var t = f.Text;
            if (UseText && TextPattern != "" && (t == null || !Fits(t, TextPattern))) return false;
            if (UseExclude && t != null && Excluded.Contains(t.Trim())) return false;
            if (UseArea && (f.Area < AreaMin || (AreaMax > 0 && f.Area > AreaMax))) return false;
            if (UseHeight && (f.Height < HeightMin || (HeightMax > 0 && f.Height > HeightMax))) return false;
            return true;
        }

        public bool Match(Feat f) => MatchBase(f) && MatchText(f);

        public int Count(IEnumerable<Feat> feats) => feats.Count(Match);

        /// <summary>对话框里这一类可勾选的特征。</summary>
        public List<string> Applicable()
        {
            var l = new List<string> { "类型", "图层", "颜色" };
            if (Kind == FieldKind.Label || Kind == FieldKind.Name) l.Add("文字格式");
            if (Kind == FieldKind.Name) l.Add("排除文字");
            if (Kind == FieldKind.House || Kind == FieldKind.Septic) l.Add("面积");
            if (Kind == FieldKind.Label || Kind == FieldKind.Name) l.Add("字高");
            return l;
        }

        public bool Get(string name)
        {
            switch (name)
            {
                case "类型": return UseType;
                case "图层": return UseLayer;
                case "颜色": return UseColor;
                case "文字格式": return UseText;
                case "排除文字": return UseExclude;
                case "面积": return UseArea;
                case "字高": return UseHeight;
                default: return false;
            }
        }

        public void Set(string name, bool on)
        {
            switch (name)
            {
                case "类型": UseType = on; break;
                case "图层": UseLayer = on; break;
                case "颜色": UseColor = on; break;
                case "文字格式": UseText = on; break;
                case "排除文字": UseExclude = on; break;
                case "面积": UseArea = on; break;
                case "字高": UseHeight = on; break;
            }
        }

        public string ValueText(string name)
        {
            string J<T>(List<T> l) => l.Count == 0 ? "（不限）" : string.Join("、", l);
            switch (name)
            {
                case "类型": return J(Types);
                case "图层": return J(Layers);
                case "颜色": return J(Colors.Select(c => c >= 1000000 ? $"RGB({(c - 1000000) >> 16},{((c - 1000000) >> 8) & 255},{(c - 1000000) & 255})" : "色" + c).ToList());
                case "文字格式": return TextPattern;
                case "排除文字": return Exclude;
                case "面积": return World.Fmt(AreaMin) + "～" + (AreaMax > 0 ? World.Fmt(AreaMax) : "不限") + " ㎡";
                case "字高": return World.Fmt(HeightMin) + "～" + (HeightMax > 0 ? World.Fmt(HeightMax) : "不限");
                default: return "";
            }
        }

        /// <summary>清掉样例和全部特征，只留类别和启用。</summary>
        public void Clear()
        {
            var d = new FieldRule();
            Layers = d.Layers; Types = d.Types; Colors = d.Colors; Samples = d.Samples;
            UseLayer = d.UseLayer; UseType = d.UseType; UseColor = d.UseColor; UseText = d.UseText; UseExclude = d.UseExclude;
            UseArea = d.UseArea; UseHeight = d.UseHeight;
            TextPattern = Prefix = Exclude = "";
            AreaMin = AreaMax = HeightMin = HeightMax = 0;
        }

        /// <summary>
        /// 样例：类型、图层、颜色取来并勾上；标注的数字换成通配；户名排除同图层反复出现的字；
        /// 房屋按样例面积放宽范围；文字按字高给出参考范围（不勾）。
        /// </summary>
        public void AddSample(Feat f, List<Feat> feats)
        {
            Samples.Add($"{f.Type}｜{f.Layer}｜色{f.Color}" + (f.Text != null ? "｜" + f.Text : "") + (f.P != null && f.Area > 0 ? "｜" + World.Fmt(f.Area) + "㎡" : ""));
            if (!Types.Contains(f.Type)) Types.Add(f.Type);
            if (!Layers.Contains(f.Layer, StringComparer.OrdinalIgnoreCase)) Layers.Add(f.Layer);
            if (!Colors.Contains(f.Color)) Colors.Add(f.Color);
            UseType = UseLayer = UseColor = true;
            if (f.Text != null)
            {
                HeightMin = HeightMin > 0 ? Math.Min(HeightMin, f.Height * 0.5) : f.Height * 0.5;
                HeightMax = Math.Max(HeightMax, f.Height * 2);
            }
            if (Kind == FieldKind.Label && f.Text != null)
            {
                // DN110-34.5 → ^DN\d+(?:\.\d+)?-\d+(?:\.\d+)?$
                var pat = "^" + string.Concat(Regex.Split(f.Text.Trim(), @"(\d+(?:\.\d+)?|\s+)")
                    .Select(x => x == "" ? "" : char.IsDigit(x[0]) ? @"\d+(?:\.\d+)?" : char.IsWhiteSpace(x[0]) ? @"\s*" : Regex.Escape(x))) + "$";
                if (TextPattern == "") TextPattern = pat;
                else if (!Fits(f.Text, TextPattern)) TextPattern = "(?:" + TextPattern + ")|(?:" + pat + ")";
                UseText = true;
                if (Prefix == "") Prefix = Regex.Match(f.Text.Trim(), @"^[^\d\s\-－—]*").Value;
            }
            if (Kind == FieldKind.Name && f.Text != null)
            {
                var rep = feats.Where(x => x.Text != null && x.Layer.Equals(f.Layer, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(x => x.Text.Trim()).Where(g => g.Count() > 1 && g.Key != f.Text.Trim()).Select(g => g.Key);
                Exclude = string.Join(";", Excluded.Concat(rep).Distinct());
                UseExclude = Exclude != "";
            }
            if (Kind == FieldKind.House && f.Area > 0)
            {
                AreaMin = AreaMin > 0 ? Math.Min(AreaMin, f.Area * 0.2) : f.Area * 0.2;
                AreaMax = Math.Max(AreaMax, f.Area * 5);
                UseArea = true;
            }
        }
    }
}
