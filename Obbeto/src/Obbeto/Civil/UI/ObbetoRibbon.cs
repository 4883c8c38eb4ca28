/*
 * Adds a "Картограмма" panel of five large command buttons to a shared ribbon tab, creating the
 * tab when it is absent. Register adds the panel at once if the ribbon exists, otherwise it
 * subscribes to ComponentManager.ItemInitialized and the handler unsubscribes and adds the panel
 * on the first event that finds a ribbon. Each button carries a SendCommand handler that types its
 * command name into the active drawing.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Windows;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Obbeto.Civil.UI
{
    /// <summary>Вкладка PrilaRel на ленте с кнопками команд картограммы.</summary>
    internal static class ObbetoRibbon
    {
        /// <summary>
        /// The tab is found by this id before one is created, so panels from other plug-ins using
        /// the same id land on one tab.
        /// </summary>
        const string TabId = "PRILAREL";
        const string PanelId = "PRILAREL_OBBETO";

        /// <summary>
        /// The ribbon may not exist yet while the plug-in loads; then the panel is added once it is
        /// created. The PrilaRel tab is shared and the panel is added only once.
        /// </summary>
        public static void Register()
        {
            if (ComponentManager.Ribbon != null) { AddPanel(); return; }
            ComponentManager.ItemInitialized += OnItemInitialized;
        }

        static void OnItemInitialized(object? sender, RibbonItemEventArgs e)
        {
            // Earlier item events leave the subscription in place; unsubscribing only once the
            // ribbon exists makes this path add the panel at most once.
            if (ComponentManager.Ribbon == null) return;
            ComponentManager.ItemInitialized -= OnItemInitialized;
            AddPanel();
        }

        static void AddPanel()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            RibbonTab? tab = ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
            if (tab == null)
            {
                tab = new RibbonTab { Title = "PrilaRel", Id = TabId };
                ribbon.Tabs.Add(tab);
            }
            // A panel whose source already has this id means Register ran before, so a repeated
            // call adds no second copy.
            if (tab.Panels.Any(p => p.Source?.Id == PanelId)) return;

            var source = new RibbonPanelSource { Title = "Картограмма", Id = PanelId };
            source.Items.Add(Button("Картограмма", "KG", RibbonIcons.Cartogram));
            source.Items.Add(Button("Перестроить все", "KG_REBUILD", RibbonIcons.Rebuild));
            source.Items.Add(Button("Добавить отметку", "KG_LABEL_ADD", RibbonIcons.LabelAdd));
            source.Items.Add(Button("Удалить отметки", "KG_LABEL_DEL", RibbonIcons.LabelDelete));
            source.Items.Add(Button("Вернуть отметки", "KG_LABEL_RESTORE", RibbonIcons.LabelRestore));
            tab.Panels.Add(new RibbonPanel { Source = source });
        }

        /// <summary>
        /// The icon factory is called with 16 and 32 for the small and large images; the button id
        /// joins panel id and command, e.g. PRILAREL_OBBETO_KG.
        /// </summary>
        static RibbonButton Button(string text, string command, Func<double, System.Windows.Media.ImageSource> icon) =>
            new RibbonButton
            {
                Text = text,
                Id = PanelId + "_" + command,
                ShowText = true,
                ShowImage = true,
                Image = icon(16),
                LargeImage = icon(32),
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                CommandHandler = new SendCommand(command)
            };

        /// <summary>Отправляет команду в активный чертёж.</summary>
        sealed class SendCommand : ICommand
        {
            readonly string _command;
            public SendCommand(string command) => _command = command;

            /// <summary>
            /// The event is never raised because CanExecute is constant, so the buttons stay
            /// enabled whether or not a drawing is open.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;

            // No leading cancel: KG_LABEL_DEL takes the objects already selected.
            public void Execute(object? parameter) =>
                AcAp.DocumentManager.MdiActiveDocument?.SendStringToExecute(_command + " ", true, false, true);
        }
    }
}
