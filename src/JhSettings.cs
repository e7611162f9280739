/*
 * Holds the user-editable settings for recognising pipes, labels, houses, septic tanks and wells
 * in a drawing, plus the figures used to fill the visa form and the display options. Attributed
 * properties drive a property-grid panel: Category and DisplayName group and title each entry, and
 * Browsable(false) hides the layer lists and rules from it. Settings persist as XML under the
 * user's application-data folder, and LoadLocal falls back to defaults when the file is missing or
 * unreadable. Every copy, load and save goes through ToXml and FromXml, and FromXml raises a
 * thread-static flag so the constructor skips adding default layer names while XmlSerializer fills
 * the lists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace JieHu
{
    public class JhSettings
    {
        // 从 XML 反序列化时，不要往列表里加默认项（否则 XmlSerializer 会在其后追加，造成重复）
        [System.ThreadStatic]
        private static bool _loading;

        [Browsable(false)]
        public List<FieldRule> CustomRules { get; set; }

        /// <summary>
        /// True only when the list exists and holds exactly six rules; null, empty or any other
        /// count gives false. XmlIgnore keeps it out of the XML.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool HasCustomRules => CustomRules != null && CustomRules.Count == 6;

        /// <summary>按颜色指定管径，如 1=110;4=110;3=160</summary>
        public Dictionary<int, int> ColorDnMap()
        {
            // Builds a fresh map on each call from the ColorDn string. The string is stored
            // instead of a dictionary because XmlSerializer cannot write dictionaries.
            var d = new Dictionary<int, int>();
            // Splits on ASCII semicolon, full-width semicolon and comma, so "4=110；3=160,1=110"
            // gives three pairs; a null or empty string gives an empty map.
            foreach (var p in (ColorDn ?? "").Split(';', '；', ','))
            {
                // A piece must split into exactly two parts with an integer on each side;
                // "4=110=5", "abc" or "x=110" are skipped silently.
                var kv = p.Split('=');
                // A repeated colour keeps the last value: "4=110;4=160" yields 4 → 160.
                if (kv.Length == 2 && int.TryParse(kv[0].Trim(), out var c) && int.TryParse(kv[1].Trim(), out var dn))
                    d[c] = dn;
            }
            return d;
        }

        /// <summary>
        /// Has no initializer, so it defaults to 0, unlike the DN110 extra of 1.
        /// </summary>
        [Category("签证单"), DisplayName("DN160 直接附加(个)")]
        public int CoupleExtra160 { get; set; }
        /// <summary>
        /// Lists start empty here; the constructor adds the default layer names unless a load is in
        /// progress.
        /// </summary>
        [Browsable(false)] public List<string> PipeLayers { get; set; } = new List<string>();
        [Browsable(false)] public List<string> LabelLayers { get; set; } = new List<string>();
        [Browsable(false)] public List<string> NameLayers { get; set; } = new List<string>();
        [Browsable(false)] public List<string> HouseLayers { get; set; } = new List<string>();
        [Browsable(false)] public List<string> SepticLayers { get; set; } = new List<string>();
        [Browsable(false)] public List<string> WellLayers { get; set; } = new List<string>();

        [Category("文字识别"), DisplayName("标注正则"),
         Description("第1组=管径，第2组=长度(m)，例如 DN110-11")]
        public string LabelRegex { get; set; } = @"^\s*DN\s*(\d{2,3})\s*[-－—]\s*(\d+(?:\.\d+)?)\s*$";

        [Category("文字识别"), DisplayName("户名正则"),
         Description("户名图层上符合此正则的文字视为户名")]
        public string NameRegex { get; set; } = @"^(?!(粪|X|J|N|新化粪池|旧化粪池|拟建化粪池)$).+$";

        [Category("识别参数"), DisplayName("标注到管线最大距离(m)"),
         Description("标注文字中心到管线的距离。字高1.5时，实测多在2.5~3.2m")]
        public double LabelPipeDist { get; set; } = 3.5;


        [Category("识别参数"), DisplayName("按颜色区分管径"),
 Description("格式：色号=管径，用分号分隔。例如 4=110;3=160 表示青色为DN110，绿色为DN160。留空则不用颜色")]
        public string ColorDn { get; set; } = "4=110;3=160";
        [Category("识别参数"), DisplayName("化粪池压管容差(m)"),
         Description("化粪池离某户管线小于此值，直接归该户（优先于按房屋距离）")]
        public double SepticPipeDist { get; set; } = 0.5;

        [Category("识别参数"), DisplayName("标注与管线方向容差(°)")]
        public double LabelAngleTol { get; set; } = 15;

        [Category("识别参数"), DisplayName("管线相连容差(m)"),
         Description("端点离另一条管线小于此值视为相连")]
        public double JoinTol { get; set; } = 0.6;

        [Category("识别参数"), DisplayName("管线缺口检查上限(m)"),
         Description("端点离其他管线在 相连容差~此值 之间，报“未连接”")]
        public double GapMax { get; set; } = 2;

        [Category("识别参数"), DisplayName("标注归户搜索半径(m)")]
        public double AssignRadius { get; set; } = 25;
        [Category("识别参数"), DisplayName("化粪池归户距离(m)"),
         Description("没压在任何管线上的化粪池，离房屋小于此值才归户")]
        public double SepticDist { get; set; } = 6;

        [Category("识别参数"), DisplayName("井归户距离(m)")]
        public double WellDist { get; set; } = 1.5;

        [Category("识别参数"), DisplayName("管网拓扑加分(m)"),
         Description("标注所在管线沿管网连到某户房屋时，该户得分减去此值（越大越信任连通关系）。0=不用拓扑")]
        public double TopoBonus { get; set; } = 6;

        [Category("识别参数"), DisplayName("管网拓扑最远(m)"),
         Description("沿管网离房屋超过此距离的管线，不用拓扑判断")]
        public double TopoMax { get; set; } = 60;

        [Category("识别参数"), DisplayName("房屋最大面积(m²)"),
         Description("房屋图层闭合线面积超过此值不当作房屋")]
        public double HouseMaxArea { get; set; } = 2000;

        [Category("识别参数"), DisplayName("邻户距离(m)"),
         Description("户名相距小于此值视为相邻，着色时避开相近颜色")]
        public double NeighborDist { get; set; } = 40;

        [Category("统计"), DisplayName("坡度(%)"),
         Description("几何长度 × √(1+坡度²)")]
        public double SlopePct { get; set; } = 1;

        [Category("统计"), DisplayName("与Excel比对容差(m)")]
        public double ExcelTol { get; set; } = 0.05;

        [Category("签证单"), DisplayName("行政村"), Description("填入签证单“行政村”")]
        public string Village { get; set; } = "青石镇柳溪村";

        [Category("签证单"), DisplayName("地址"), Description("填入附件页“地址”")]
        public string Address { get; set; } = "青石镇柳溪村";

        [Category("签证单"), DisplayName("井号前缀"),
         Description("井号/编号 = 前缀 + 干管检查井号，例如 青石镇柳溪村W32")]
        public string WellPrefix { get; set; } = "青石镇柳溪村";

        [Category("签证单"), DisplayName("DN110 破路系数"),
         Description("破砼路面及修复 = 系数 × 管长")]
        public double Break110 { get; set; } = 0.51;

        [Category("签证单"), DisplayName("DN160 破路系数")]
        public double Break160 { get; set; } = 0.56;

        [Category("签证单"), DisplayName("DN110 每根管长(m)"),
         Description("直接(接头)数 = 向上取整(管长 ÷ 每根管长) + 附加")]
        public double PipeLen110 { get; set; } = 4;

        [Category("签证单"), DisplayName("DN110 直接附加(个)")]
        public int CoupleExtra110 { get; set; } = 1;

        [Category("签证单"), DisplayName("DN160 每根管长(m)")]
        public double PipeLen160 { get; set; } = 6;

        [Category("签证单"), DisplayName("出户附加 90° 弯头(个)"),
         Description("每个 DN110 起点（厕所/厨房出口）附加的 90° 弯头")]
        public int OutletElbow { get; set; } = 1;

        /// <summary>
        /// Kept as a string so it can hold "/" as well as a count.
        /// </summary>
        [Category("签证单"), DisplayName("检查井 UPVC 接头 90° 弯头(个)")]
        public string WellElbow { get; set; } = "2";

        [Category("签证单"), DisplayName("马鞍头(个)"), Description("没有时填 /")]
        public string Saddle { get; set; } = "/";

        [Category("签证单"), DisplayName("检查井破路(m)"), Description("没有时填 /")]
        public string WellBreak { get; set; } = "/";

        [Category("签证单"), DisplayName("干管图层"),
         Description("污水干管所在图层（简图上画出，用于定位接入点），分号分隔")]
        public string MainLayers { get; set; } = "污水主管";

        [Category("签证单"), DisplayName("干管检查井图层"),
         Description("检查井及其编号（W32 等）所在图层，分号分隔。支持专业软件的代理对象")]
        public string NodeLayers { get; set; } = "污水节点;污水节点标注;污水井管标注";

        [Category("签证单"), DisplayName("检查井编号正则")]
        public string NodeRegex { get; set; } = @"^W\d+(-\d+)?$";
        [Category("签证单"), DisplayName("签证单模板"),
         Description("留空 = 插件自带模板（Templates\\签证单模板.docx）。模板里用 {{户名}} 这类占位符")]
        public string TemplatePath { get; set; } = "";
        [Category("显示"), DisplayName("房屋轮廓线宽(图纸单位)")]
        public double OutlineWidth { get; set; } = 0.3;

        [Category("显示"), DisplayName("显示归属虚线")]
        public bool ShowLeaders { get; set; } = true;

        public JhSettings()
        {
            // If a list element is absent from the loaded XML, that list stays empty rather than
            // taking the defaults below.
            if (_loading) return; // 反序列化过程：列表由 XmlSerializer 自己填
            PipeLayers.Add("de160连接管");
            LabelLayers.Add("de160连接管");
            NameLayers.Add("新化粪池");
            HouseLayers.Add("JMD");
            SepticLayers.AddRange(new[] { "新化粪池", "旧化粪池", "拟建化粪池" });
            WellLayers.Add("315井");
        }

        /// <summary>
        /// Recomputed on each access and resolves to a per-user folder, so each Windows user keeps
        /// their own settings file.
        /// </summary>
        static string LocalPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "HuGuanTong", "settings.xml");

        public string ToXml()
        {
            // Writes every public read/write property that is not XmlIgnore. Read-only members
            // such as HasCustomRules and the ColorDnMap method are not written.
            var ser = new XmlSerializer(typeof(JhSettings));
            using (var w = new System.IO.StringWriter())
            {
                ser.Serialize(w, this);
                return w.ToString();
            }
        }

        public static JhSettings FromXml(string xml)
        {
            var ser = new XmlSerializer(typeof(JhSettings));
            // Must be set before Deserialize, because XmlSerializer calls the parameterless
            // constructor first and then appends the list items from the XML.
            _loading = true;
            try
            {
                using (var r = new System.IO.StringReader(xml))
                    return (JhSettings)ser.Deserialize(r);
            }
            finally { _loading = false; }
        }

        public static JhSettings LoadLocal()
        {
            try
            {
                // A missing file gives defaults. A read error or a parse failure is swallowed by
                // the catch below and also gives defaults, so a corrupt file is never reported.
                if (File.Exists(LocalPath))
                    return FromXml(File.ReadAllText(LocalPath,
                        System.Text.Encoding.UTF8));
            }
            catch { /* 读坏了就用默认值 */ }
            return new JhSettings();
        }

        public void SaveLocal()
        {
            // CreateDirectory does nothing if the folder already exists. This method has no catch,
            // so IO errors reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath));
            // Replaces the whole file on each save.
            File.WriteAllText(LocalPath, ToXml(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Copies only what ToXml serializes. Values whose setters are missing or XmlIgnore do not
        /// carry over and take their defaults in the copy.
        /// </summary>
        public JhSettings Clone() =>
            FromXml(ToXml()); // 深拷贝，避免面板“应用”前改了全局
    }
}
