/*
 * Holds the fixed help texts shown in the panel and turns one household's problem strings into
 * plain-language next-step suggestions. For returns a single note for a confirmed household.
 * Otherwise it maps each recognised problem string to one hint, ignores strings it does not
 * recognise, falls back to a generic check-and-confirm hint when nothing matched, and removes
 * repeated hints.
 */
using System.Collections.Generic;
using System.Linq;

namespace JieHu
{
    /// <summary>问题条目 → 白话操作建议。清单式引导：做一步、检查一步、再往下走。</summary>
    public static class Hints
    {
        /// <summary>
        /// Short key reminder for the list. The same keys are spelled out again inside Help, so
        /// editing one text does not update the other.
        /// </summary>
        public const string PanelKeys = "列表中：N 下一问题　回车 确认　B 关联刷　P 点选打断　X 以表为准　F1 帮助";

        public const string BrushGuide =
            "关联刷用法：单击 = 归入当前户（再点一次移出）　Shift+单击 = 移出\n" +
            "\u3000\u3000\u3000\u3000\u3000\u3000F = 划线批量归入　E = 划线批量移出　S = 换户（直接点别户户名也可）　C = 确认本户　回车/Esc = 结束\n" +
            "\u3000\u3000\u3000\u3000\u3000\u3000点管线会连带它的标注和相连的无标注碎段；点标注会连带它所在的管线。";

        public const string Help =
            "户管通 使用说明\n\n" +
            "【基本流程】面板按 ①→⑤ 排好，从上往下点即可\n" +
            "① 定义识别规则：点「识别规则…」。左边是六类对象（接户管、管线标注、户名、房屋、化粪池、检查井）和命中数。\n" +
            "   · 选一类 → 「拾取样例…」到图上点一两个 → 程序自动提取特征（类型、图层、颜色、文字格式、面积…）并默认勾选。\n" +
            "   · 每个特征右边显示“勾/不勾”各命中多少，拿不准就看数字；「高亮命中」回图上用洋红色核对。\n" +
            "   · DN110、DN160 颜色不同时，管线各点一根样例。\n" +
            "   · 嫌麻烦可点「全部自动」。同类图纸可「保存方案」，下次「载入方案」直接用。\n" +
            "   · 「识别参数」页可调距离、容差等，一般不用改。\n" +
            "② 导入 Excel（可选）：读取接户资料，用于比对和约束推算。\n" +
            "③ 提取识别：「全图提取」或「框选提取」，自动推算每户的管线、标注、化粪池、井。\n" +
            "④ 检查编辑：按 N 跳到下一个问题户，看颜色和提示，用关联刷/打断/以表为准修正，按回车确认。\n" +
            "⑤ 生成成果：「导出Excel」生成统计表；「生成签证单」先出「工程汇总.xlsx」，在 Excel 里核对弯头三通等并保存，\n" +
            "   再点「生成签证单」选“保留表格，按表生成”，每户一份 Word（附件为矢量简图，放大不糊）。\n" +
            "   模板在插件目录 Templates\\签证单模板.docx，可用 Word 修改格式，{{户名}} 这类占位符保留即可。\n\n" +
            "【颜色怎么看】\n" +
            "· 每户一种颜色；管线实线、房屋轮廓虚线、标注到户名的归属线点线\n" +
            "· 灰色 = 还没归属；红色文字 = 标注格式不对；一条线跨几户时按户分段着色\n" +
            "· 户名角标：红 ! 有问题　绿 √ 已确认　紫 ? 待查\n" +
            "· 小红圈：管线端点没接上，或标注没配上管线\n" +
            "· 「按户/按状态」切换：按状态时 绿=已确认 黄=建议 红=有问题\n\n" +
            "【列表快捷键】（先点一下列表）\n" +
            "N 下一问题　回车 确认（以图为准）　B 关联刷　P 点选打断　X 以表为准　F1 本帮助\n\n" +
            "【关联刷】（面板列表中按 B，或命令 HGB）\n" +
            "先点目标户（户名、房屋或这户已有的管线/标注），然后：\n" +
            "· 单击：归入当前户；已属当前户则移出\n" +
            "· Shift+单击：只移出\n" +
            "· F：划一条线，线穿过的全部归入　E：划线全部移出\n" +
            "· S：换户（也可以直接点别户的户名）　C：确认本户　回车/Esc：结束\n\n" +
            "【以图为准 / 以表为准】\n" +
            "· 回车确认 = 以图为准：导出时把图纸数值写回 Excel。\n" +
            "· 以表为准：把本户图上标注改成 Excel 的数值（单个标注直接改，多个时点选改哪个，没有则新建）。\n\n" +
            "【打断】\n" +
            "· 打断跨户管线：一条线上有几户的标注时，自动在接入点/拐点切开，红圈预览，确认后执行。\n" +
            "· 点选打断：点一条线；只属一户的线可以自己点打断位置。\n" +
            "· 都可以用 UNDO 撤销。\n\n" +
            "【命令行】\nHG 面板　HGN 下一问题　HGK 确认　HGB 关联刷　HGD 打断　HGHELP 命令列表";

        /// <summary>
        /// A null household yields an empty list rather than throwing, so callers can show the
        /// result directly.
        /// </summary>
        public static List<string> For(Hh h)
        {
            var outl = new List<string>();
            if (h == null) return outl;
            // Confirmed is checked before Problems, so a confirmed household gets only this note
            // even if problem strings are still attached.
            if (h.M.Status == HhStatus.Confirmed)
            {
                outl.Add("已确认。要修改就按 B 用关联刷调整（调整后会退回“未确认”）。");
                return outl;
            }
            foreach (var p in h.Problems)
            {
                // The tests are tried in order and only the first match adds a hint. A string
                // containing both "≠表" and starting with "无DN" therefore gets the mismatch hint.
                if (p.Contains("≠表")) outl.Add("图表不一致：核对图上标注。图对 → 回车确认（以图为准）；表对 → 按 X「以表为准」改图上标注。");
                else if (p.StartsWith("无DN")) outl.Add("缺标注：可能被归到了邻户。按 B 点这户的管线或标注归入；图上确实没有 → 按 X 补标注。");
                else if (p == "无化粪池") outl.Add("没配上化粪池：按 B 再点这户的化粪池归入；图上没画就忽略。");
                else if (p.StartsWith("一条管线跨多户")) outl.Add("一条线跨了几户：点「打断跨户管线」（或按 P 点选打断）把它切开。");
                else if (p == "标注未配管线") outl.Add("有标注附近找不到同方向的管线：检查标注位置，或按 B 点管线归入。");
                else if (p == "表中无此户") outl.Add("Excel 里找不到这户：检查两边户名写法是否一致。");
                else if (p == "表中重复") outl.Add("Excel 里这户出现多次，目前比对第一行：建议清理 Excel。");
                else if (p == "户名重复" || p == "户名不完整") outl.Add("户名有问题：在图上改成完整、唯一的户名后，点「全图提取」。");
                else if (p.StartsWith("待查")) outl.Add("已标记待查：处理完后回车确认。");
            }
            // This also fires when Problems is non-empty but none of its strings is recognised by
            // the chain above.
            if (outl.Count == 0) outl.Add("没有发现问题：看一眼颜色和归属线对不对，回车确认。");
            // Several problems can map to the same text, for example two "≠表" entries, so
            // duplicate hints are removed before returning.
            return outl.Distinct().ToList();
        }
    }
}
