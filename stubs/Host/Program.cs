// Stand-in for AutoCAD as a host program: opens a new drawing, loads the plug-in dll named on the
// command line through its ExtensionApplication attribute and Initialize, then runs each command
// name read from standard input (one instance of a command class per document) until the input
// ends. Editor messages go to standard output; prompt answers are read from the same input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: mono HgHost.exe <plug-in.dll>"); return 2; }
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        var doc = Application.DocumentManager.Add("Drawing1.dwg");
        var asm = Assembly.LoadFrom(System.IO.Path.GetFullPath(args[0]));
        foreach (var a in asm.GetCustomAttributes<ExtensionApplicationAttribute>())
            ((IExtensionApplication)Activator.CreateInstance(a.Type)).Initialize();
        var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in asm.GetTypes())
            foreach (var m in t.GetMethods())
                foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>()) commands[c.GlobalName] = m;
        var instances = new Dictionary<(Document, Type), object>();
        Editor.Interactive = true;
        while (true)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var name = ed.Next("\n命令:");
            if (name == null) break;
            if (name == "") continue;
            if (!commands.TryGetValue(name, out var cmd)) { ed.WriteMessage($"\n未知命令“{name.ToUpperInvariant()}”。"); continue; }
            var key = (Application.DocumentManager.MdiActiveDocument, cmd.DeclaringType);
            if (!instances.TryGetValue(key, out var inst)) instances[key] = inst = Activator.CreateInstance(cmd.DeclaringType);
            try { cmd.Invoke(inst, null); }
            catch (TargetInvocationException ex) { ed.WriteMessage("\n命令出错：" + ex.InnerException); }
        }
        Console.Out.WriteLine();
        return 0;
    }
}
