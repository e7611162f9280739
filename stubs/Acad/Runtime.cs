// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Runtime, Colors, GraphicsInterface, Windows,
// Internal), written from the plug-in's calls. Colours are real values; overrules, transient
// graphics, palettes and windows keep what they are given and draw nothing. Not Autodesk code.
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ExtensionApplicationAttribute : Attribute
    {
        public Type Type { get; }
        public ExtensionApplicationAttribute(Type type) { Type = type; }
    }

    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    public class RXClass
    {
        public Type Type { get; }
        internal RXClass(Type t) { Type = t; }
    }

    public class RXObject : IDisposable
    {
        public static RXClass GetClass(Type t) => new RXClass(t);
        public virtual void Dispose() { }
    }

    public class Overrule : RXObject
    {
        internal static readonly List<(RXClass Class, Overrule Rule)> Registered = new List<(RXClass, Overrule)>();
        /// <summary>
        /// In this stub this is a plain settable flag; in AutoCAD, setting it switches every
        /// registered overrule on or off for the session.
        /// </summary>
        public static bool Overruling { get; set; }
        /// <summary>
        /// addAtHead is ignored and the rule is always appended, so Registered keeps registration
        /// order; in AutoCAD, true puts the overrule ahead of those already added for the class.
        /// </summary>
        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead) => Registered.Add((targetClass, overrule));
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock, ByLayer, ByColor, ByAci, None }

    public class Color
    {
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color { ColorMethod = ColorMethod.ByColor, ColorIndex = -1, Red = red, Green = green, Blue = blue };
        public static Color FromColorIndex(ColorMethod method, short index) =>
            new Color { ColorMethod = method, ColorIndex = method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index };
        public override string ToString() => IsByColor ? $"{Red},{Green},{Blue}" : IsByLayer ? "BYLAYER" : ColorIndex.ToString();
    }

    public struct EntityColor
    {
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public EntityColor(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class Drawable : RXObject { }

    public class DrawableTraits
    {
        public Colors.EntityColor TrueColor { get; set; }
        public LineWeight LineWeight { get; set; }
        public ObjectId LineType { get; set; }
    }

    public class DrawableOverrule : Overrule
    {
        public virtual bool IsApplicable(RXObject overruledSubject) => true;
        public virtual int SetAttributes(Drawable drawable, DrawableTraits traits) => 0;
        /// <summary>
        /// Does nothing in this stub; in AutoCAD it makes AutoCAD call IsApplicable to decide,
        /// object by object, whether the overrule applies.
        /// </summary>
        public void SetCustomFilter() { }
    }

    public enum TransientDrawingMode { DirectShortTerm, Highlight, DirectTopmost, Main, Contrast }

    /// <summary>Keeps the transients it is given; draws nothing.</summary>
    public class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        internal readonly List<Drawable> Items = new List<Drawable>();
        public bool AddTransient(Drawable d, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) { Items.Add(d); return true; }
        public bool EraseTransient(Drawable d, IntegerCollection viewportNumbers) => Items.Remove(d);
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags] public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }
    [Flags] public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 32, UsePaletteNameAsTitleForSingle = 4096 }

    /// <summary>
    /// Always gives a zero handle here, where AutoCAD returns the window's native handle.
    /// </summary>
    public class Window { public IntPtr Handle => IntPtr.Zero; }

    /// <summary>Keeps its palettes and settings; shows no window.</summary>
    public class PaletteSet
    {
        public PaletteSet(string name, Guid id) { Name = name; }
        public string Name { get; }
        public List<(string Name, System.Windows.Forms.Control Control)> Palettes { get; } = new List<(string, System.Windows.Forms.Control)>();
        public void Add(string name, System.Windows.Forms.Control control) => Palettes.Add((name, control));
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public Point Location { get; set; }
        public bool Visible { get; set; }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class EditorExtension
    {
        /// <summary>Lets the user work in the drawing while a modal form is up; nothing to hide here.</summary>
        public static IDisposable StartUserInteraction(this EditorInput.Editor ed, System.Windows.Forms.Control modalForm) => new Done();
        class Done : IDisposable { public void Dispose() { } }
    }
}
