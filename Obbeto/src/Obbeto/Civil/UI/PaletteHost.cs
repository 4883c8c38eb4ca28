using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;

namespace Obbeto.Civil.UI
{
    internal static class PaletteHost
    {
        /// <summary>
        /// A fixed GUID lets AutoCAD keep this palette's size, position and dock side between
        /// sessions, so changing it drops the saved layout.
        /// </summary>
        private static readonly Guid PaletteGuid = new Guid("6B1F2C7E-3D4A-4E59-9A0B-7C2D1E8F5A31");

        private static PaletteSet _set;
        private static MainPalette _view;
        private static MainViewModel _vm;

        public static void Show()
        {
            // Captured before Create so only the first showing resizes; later Show calls leave a
            // size the user chose alone.
            bool created = _set == null;
            if (created)
            {
                Create();
            }
            _set.Visible = true;
            if (created)
            {
                // Runs after Visible is set, so it reads the size and dock side the set has once
                // shown.
                EnsureSize();
            }
            // Reloads on every Show, including when the set already existed and was only hidden.
            _vm.Reload();
        }

        // Size the first window so the palette fits on screen without scrolling
        // (floating) or uses a proper tall strip (docked left/right). A narrow
        // default width hides the buttons docked at the right edge.
        private static void EnsureSize()
        {
            try
            {
                System.Drawing.Rectangle wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                const int minWidth = 380;
                // For a 1040 px working area this is 920; a short screen still asks for at least
                // 640.
                int wantedHeight = Math.Max(640, wa.Height - 120);

                if (_set.Dock == DockSides.None)
                {
                    // With 920 wanted, a floating set is resized only if narrower than 380 or
                    // shorter than 736.
                    if (_set.Size.Width < minWidth || _set.Size.Height < wantedHeight * 0.8)
                    {
                        int width = Math.Max(_set.Size.Width, minWidth);
                        _set.Size = new System.Drawing.Size(
                            width, wantedHeight);
                        // Keeps the set 40 px in from the right edge and 60 px below the top of
                        // the working area.
                        _set.Location = new System.Drawing.Point(
                            wa.Right - width - 40, wa.Top + 60);
                    }
                }
                else if (_set.Size.Width < minWidth)
                {
                    // A docked set keeps the height of its strip; only the width is raised.
                    _set.Size = new System.Drawing.Size(minWidth,
                        _set.Size.Height);
                }
            }
            catch (Exception)
            {
                // Sizing is cosmetic; never fail the palette over it.
            }
        }

        private static void Create()
        {
            // The view takes the view model, and ApplyTheme below needs the view, so this order is
            // required.
            _vm = new MainViewModel();
            _view = new MainPalette(_vm);
            _set = new PaletteSet("Картограмма", "KG", PaletteGuid)
            {
                // The window allows close, auto-hide and the properties menu,
                // keeps a minimum size and docks only to the left or right.
                Style = PaletteSetStyles.ShowCloseButton
                      | PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowPropertiesMenu,
                MinimumSize = new System.Drawing.Size(320, 400),
                DockEnabled = DockSides.Left | DockSides.Right
            };
            _set.AddVisual("Картограмма", _view);
            ApplyTheme();

            // The palette does not refresh itself when the drawing it is
            // showing changes, so follow AutoCAD in rather than waiting to be
            // asked.
            Application.SystemVariableChanged += (s, e) =>
            {
                // Handlers are attached only here, and Create runs once, so they are never
                // doubled.
                if (string.Equals(e.Name, "COLORTHEME",
                        StringComparison.OrdinalIgnoreCase))
                {
                    ApplyTheme();
                }
            };
            Application.DocumentManager.DocumentActivated += (s, e) =>
            {
                // A hidden palette is not reloaded here; Show reloads it when it opens again.
                if (_set.Visible) _vm.Reload();
            };
            Application.DocumentManager.DocumentDestroyed += (s, e) =>
            {
                // Refreshes the palette once no drawing remains open.
                if (Application.DocumentManager.Count == 0) _vm.Reload();
            };
        }

        // AutoCAD's palette set draws its own title strip and does not paint
        // anything a WPF theme can reach, so the visible edge has to come from
        // the host. COLORTHEME is the DarkLight setting: 0 = dark, 1 = light.
        private static void ApplyTheme()
        {
            bool dark;
            try
            {
                // Any value other than 0 is treated as light.
                dark = Convert.ToInt32(
                    Application.GetSystemVariable("COLORTHEME")) == 0;
            }
            catch
            {
                // An unreadable setting falls back to dark.
                dark = true;
            }
            _view.ApplyTheme(dark);
        }
    }
}
