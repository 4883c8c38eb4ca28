// Stands in for the host CAD API (Autodesk.AutoCAD.Windows and the ribbon of Autodesk.Windows): palette set,
// colour dialog and ribbon types. A console host shows no window and has no ribbon.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 1, Right = 2 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4 }

    public class PaletteSet
    {
        public PaletteSet(string name, string command, Guid toolId) { }
        public bool Visible { get; set; }
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(300, 500);
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Point Location { get; set; }
        public DockSides Dock { get; }
        public DockSides DockEnabled { get; set; }
        public PaletteSetStyles Style { get; set; }

        /// <summary>A console host shows no window, so the control is not shown anywhere.</summary>
        public void AddVisual(string name, System.Windows.Media.Visual control) { }
    }

    /// <summary>Colour dialog answered like a prompt: a Color or an ACI number from the active editor's answers; anything else cancels.</summary>
    public sealed class ColorDialog
    {
        public Color Color { get; set; }
        public bool IncludeByBlockByLayer { get; set; }

        public System.Windows.Forms.DialogResult ShowDialog()
        {
            var editor = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            var answer = editor?.NextAnswer("\nЦвет (номер ACI): ");
            if (answer is Color c) Color = c;
            else if (short.TryParse(answer?.ToString(), out var aci) && aci >= 1 && aci <= 255) Color = Color.FromColorIndex(ColorMethod.ByAci, aci);
            else return System.Windows.Forms.DialogResult.Cancel;
            return System.Windows.Forms.DialogResult.OK;
        }
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Large }

    public static class ComponentManager
    {
        /// <summary>The ribbon; a console host has none.</summary>
        public static RibbonControl Ribbon { get; }
#pragma warning disable CS0067 // a console host creates no ribbon items
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
#pragma warning restore CS0067
    }

    public sealed class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
}
