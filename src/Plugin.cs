/*
 * Loads as an AutoCAD extension. It resolves dependency DLLs from the plugin folder, skips UI
 * setup under accoreconsole, and prints a banner. Guard.Ok gates features on the license state and
 * offers a modal login when a UI exists. HGLOGIN reports the state in the console or opens the
 * same dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: ExtensionApplication(typeof(JieHu.Plugin))]

namespace JieHu
{
    public class Plugin : IExtensionApplication
    {
        public void Initialize()
        {
            // Hooked first, so dependencies needed by later code can be found beside the plugin
            // DLL.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            // 宿主是 accoreconsole 时不初始化界面
            try { HasUi = !Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName).Equals("accoreconsole.exe", StringComparison.OrdinalIgnoreCase); }
            catch { }
            // If reading the process module throws, HasUi keeps its default of true.
            if (HasUi) InitUi();
            Log.W("户管通 v" + typeof(Plugin).Assembly.GetName().Version + " 已加载。输入 HG 打开面板，HGHELP 查看全部命令。");
        }

        static Assembly Resolve(object sender, ResolveEventArgs a)
        {
            // Only the simple name is used, so any version request maps to the DLL in Dir;
            // returning null leaves the load to fail normally.
            var n = new AssemblyName(a.Name).Name;
            var path = Path.Combine(Dir, n + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        /// <summary>
        /// Kept as a separate non-inlined method, so the reference to UiCommands stays out of
        /// Initialize's own body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void InitUi() => UiCommands.Init();

        public void Terminate() { }

        public static string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        public static bool HasUi = true;
    }

    public static class Log
    {
        /// <summary>
        /// Does nothing when there is no active document, and each message starts on a new line.
        /// </summary>
        public static void W(string s) => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + s);
    }

    /// <summary>功能门禁：无授权则弹登录窗。</summary>
    public static class Guard
    {
        /// <summary>
        /// Returns true at once when the license is valid; otherwise it shows the login dialog when
        /// a UI exists and then reads the state again.
        /// </summary>
        public static bool Ok()
        {
            var st = Lic.Current(false);
            if (st.Valid) return true;
            if (!Plugin.HasUi)
            {
                Log.W("户管通未授权：" + st.Reason + "。请在 AutoCAD 中输入 HGLOGIN 登录土木9527账号。");
                return false;
            }
            Login(st);
            st = Lic.Current(false);
            if (!st.Valid) Log.W("户管通需要登录土木9527账号后才能使用（命令 HGLOGIN）。");
            return st.Valid;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Login(Lic.State st) { using var f = new LoginForm(st); Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f); }
    }

    public class LicenseCommands
    {
        [CommandMethod("HGLOGIN")]
        public void Login()
        {
            // Passes true, unlike Guard.Ok, which passes false.
            var st = Lic.Current(true);
            if (!Plugin.HasUi) { Log.W(st.Valid ? "已授权：" + st.Account + "，有效期至 " + st.ExpiresText : "未授权：" + st.Reason); return; }
            Guard.Login(st);
        }
    }
}
