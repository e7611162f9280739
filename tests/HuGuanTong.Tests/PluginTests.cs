/*
 * Checks the welcome text printed when the plugin loads and the command list printed by the help
 * command, capturing console output for each.
 */
using System;
using System.IO;
using Xunit;

namespace JieHu.Tests
{
    public class PluginTests
    {
        static string Output(Action a)
        {
            // Console.Out is swapped for a StringWriter and restored in finally, so a throwing
            // action cannot leave the console redirected for later tests.
            var w = new StringWriter(); var old = Console.Out; Console.SetOut(w);
            try { a(); } finally { Console.SetOut(old); }
            return w.ToString();
        }

        [Fact]
        public void LoadHooksTheUiAndWritesTheWelcomeLine()
        {
            new Drawing();
            var text = Output(() => new Plugin().Initialize());
            Assert.Equal("\n户管通 v1.0.0.0 已加载。输入 HG 打开面板，HGHELP 查看全部命令。", text);
            Assert.True(Plugin.HasUi);                                    // under Mono the host is not accoreconsole
            Assert.NotNull(CoreCommands.FileDialog);
            Assert.NotNull(CoreCommands.Preview);
            // HasUi is static, so it is reset here to keep it from leaking into other tests.
            Plugin.HasUi = false;
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            new Drawing();
            var text = Output(() => new CoreCommands().Help());
            // Each command must start a line after two spaces and be followed by a space, so "HG "
            // is not satisfied by "HGS" or "HGHELP".
            foreach (var c in new[] { "HG ", "HGS ", "HGI ", "HGB ", "HGN ", "HGK ", "HGX ", "HGD ", "HGT ", "HGE ", "HGV ", "HGRULE ", "HGAUTO ", "HGW ", "HGSTAT ", "HGLOGIN " })
                Assert.Contains("\n  " + c, text);
        }
    }
}
