using System.Windows.Controls;
using System.Windows.Media;
using Obbeto.Civil.Model;

namespace Obbeto.Civil.UI
{
    /// <summary>Палитра картограммы: вид над <see cref="MainViewModel"/>.</summary>
    public partial class MainPalette : UserControl
    {
        private readonly MainViewModel _vm;

        public MainPalette(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
        }

        /// <summary>Фон и текст палитры под тему AutoCAD (тёмная или светлая).</summary>
        public void ApplyTheme(bool dark)
        {
            Background = new SolidColorBrush(dark ? Color.FromRgb(0x3B, 0x44, 0x53) : Color.FromRgb(0xF5, 0xF5, 0xF5));
            Foreground = new SolidColorBrush(dark ? Color.FromRgb(0xE8, 0xEB, 0xEF) : Color.FromRgb(0x1E, 0x1E, 0x1E));
        }

        /// <summary>
        /// The list is bound one way: Reload clears it before it reads which cartogram to keep, and
        /// the cleared selection must not reach Current.
        /// </summary>
        private void OnCartogramSelected(object? sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender!).SelectedItem is CartogramSettings c) _vm.Current = c;
        }
    }
}
