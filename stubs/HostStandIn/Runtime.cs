// Stands in for the host CAD API: runtime classes, commands, colours, transient graphics.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, UsePickSet = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// The group name and flags are dropped in this stub; the host's attribute keeps both as
        /// properties.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        InvalidInput, KeyNotFound, DuplicateKey, NotOpenForWrite, WasErased, RegappIdNotFound,
        FileNotFound, UndefinedLineType, InvalidIndex, AlreadyInDb, NotInDatabase, NullObjectId,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { }
        public Exception(ErrorStatus status, string message) : base(message) { }
    }

    public class RXObject : IDisposable
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
        /// <summary>
        /// Dispose does nothing here, whereas the host releases the native object behind the
        /// wrapper.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class RXClass
    {
        internal RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        public override bool Equals(object obj) => obj is RXClass c && c.Type == Type;
        public override int GetHashCode() => Type.GetHashCode();
    }

    /// <summary>Overrules registered per runtime class; the stand-in consults them where the host would.</summary>
    public abstract class Overrule : RXObject
    {
        private static readonly List<(RXClass Class, Overrule Overrule)> Registered = new List<(RXClass, Overrule)>();
        private string _xdataApplication;

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        {
            if (addAtLast) Registered.Add((targetClass, overrule));
            else Registered.Insert(0, (targetClass, overrule));
        }

        public void SetXDataFilter(string applicationName) { _xdataApplication = applicationName; }

        internal static T Find<T>(DatabaseServices.DBObject subject) where T : Overrule
        {
            if (!Overruling) return null;
            foreach (var (c, o) in Registered)
                if (o is T t && c.Type.IsInstanceOfType(subject)
                    && (o._xdataApplication == null || subject.GetXDataForApplication(o._xdataApplication) != null))
                    return t;
            return null;
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer, ByBlock, ByColor, ByAci }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b;
        }

        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index, 0, 0, 0);
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;

        /// <summary>RGB of the colour; an ACI index is turned into the standard palette value.</summary>
        public System.Drawing.Color ColorValue
        {
            get
            {
                if (ColorMethod == ColorMethod.ByColor) return System.Drawing.Color.FromArgb(Red, Green, Blue);
                int i = ColorIndex;
                if (i >= 1 && i <= 7)
                    return System.Drawing.Color.FromArgb(i == 1 || i == 2 || i >= 6 ? 255 : 0,
                        i == 2 || i == 3 || i == 4 || i == 7 ? 255 : 0, i >= 4 ? 255 : 0);
                if (i == 8) return System.Drawing.Color.FromArgb(128, 128, 128);
                if (i == 9) return System.Drawing.Color.FromArgb(192, 192, 192);
                if (i >= 250 && i <= 255) { int v = new[] { 51, 91, 132, 173, 214, 255 }[i - 250]; return System.Drawing.Color.FromArgb(v, v, v); }
                if (i < 10 || i > 249) return System.Drawing.Color.White;
                // Hue steps of 15° per ten indices; within ten: value 1, .65, .5, .3, .15, odd ones at half saturation.
                double hue = (i / 10 - 1) * 15, value = new[] { 1, 0.65, 0.5, 0.3, 0.15 }[i % 10 / 2], sat = i % 2 == 0 ? 1 : 0.5;
                double Channel(double n)
                {
                    double k = (n + hue / 60) % 6;
                    return value - value * sat * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1));
                }
                return System.Drawing.Color.FromArgb((int)Math.Round(255 * Channel(5)), (int)Math.Round(255 * Channel(3)),
                    (int)Math.Round(255 * Channel(1)));
            }
        }
    }

    public struct Transparency
    {
        /// <summary>
        /// The alpha is ignored, so every Transparency in this stub is the same default value; the
        /// host's type keeps the alpha it is given.
        /// </summary>
        public Transparency(byte alpha) { }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : Runtime.RXObject { }

    public enum TransientDrawingMode { DirectTopmost }

    /// <summary>Temporary graphics shown over the drawing; the stand-in keeps the list of what is shown.</summary>
    public sealed class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        public List<Drawable> Shown { get; } = new List<Drawable>();

        /// <summary>
        /// The drawing mode, sub-mode and viewport numbers are ignored and the drawable is only
        /// recorded in Shown, unlike the host, which draws it in those viewports.
        /// </summary>
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            Shown.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => Shown.Remove(drawable);
    }

    public struct FontDescriptor
    {
        /// <summary>
        /// Every argument is ignored here; the host's descriptor keeps the typeface, style and
        /// character set it is given.
        /// </summary>
        public FontDescriptor(string typeface, bool bold, bool italic, int characterSet, int pitchAndFamily) { }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>Moves keyboard focus to the drawing view; a console host has no view to focus.</summary>
        public static void SetFocusToDwgView() { }
    }
}
