/*
 * Observable hatch style made of a pattern name, a color as index plus RGB, an angle, a scale and
 * a transparency. Color handling mirrors ColorSetting: component setters also raise Hex and
 * ColorName, and SetColor updates all four fields before notifying. Create builds a style from a
 * pattern and a color, and CommonPatterns lists pattern names to pick from. Choice pairs a value
 * with a display title and returns the title from ToString, which a combo box shows when no
 * display path is set.
 */
using System;
using Obbeto.Civil.Infrastructure;

namespace Obbeto.Civil.Model
{
    public sealed class HatchStyleSettings : ObservableObject, IColorSetting
    {
        private string _pattern = "ANSI31";
        private short _colorIndex = 7;
        /// <summary>
        /// The starting RGB is white while the index is 7; Create overrides both.
        /// </summary>
        private byte _r = 255, _g = 255, _b = 255;
        private double _angle;
        private double _scale = 1;
        private int _transparency;

        public string Pattern { get => _pattern; set => Set(ref _pattern, value); }
        public short ColorIndex { get => _colorIndex; set { if (Set(ref _colorIndex, value)) RaiseColor(); } }
        public byte R { get => _r; set { if (Set(ref _r, value)) RaiseColor(); } }
        public byte G { get => _g; set { if (Set(ref _g, value)) RaiseColor(); } }
        public byte B { get => _b; set { if (Set(ref _b, value)) RaiseColor(); } }
        public double Angle { get => _angle; set => Set(ref _angle, value); }
        public double Scale { get => _scale; set => Set(ref _scale, value); }
        /// <summary>
        /// Transparency is clamped to the range 0 to 90; 120 is stored as 90 and -5 as 0.
        /// </summary>
        public int Transparency { get => _transparency; set => Set(ref _transparency, Math.Max(0, Math.Min(90, value))); }

        [System.Xml.Serialization.XmlIgnore]
        public string Hex => $"#{_r:X2}{_g:X2}{_b:X2}";

        [System.Xml.Serialization.XmlIgnore]
        public string ColorName => ColorNames.Name(_colorIndex, _r, _g, _b);

        /// <summary>Установить цвет атомарно (одним событием), без промежуточных.</summary>
        public void SetColor(short colorIndex, byte r, byte g, byte b)
        {
            // As in ColorSetting, the fields bypass Set, so every notification fires even when
            // nothing changed.
            _colorIndex = colorIndex;
            _r = r; _g = g; _b = b;
            OnPropertyChanged(nameof(ColorIndex));
            OnPropertyChanged(nameof(R));
            OnPropertyChanged(nameof(G));
            OnPropertyChanged(nameof(B));
            RaiseColor();
        }

        private void RaiseColor() { OnPropertyChanged(nameof(Hex)); OnPropertyChanged(nameof(ColorName)); }

        public static HatchStyleSettings Create(string pattern, short aci, byte r, byte g, byte b)
        {
            var h = new HatchStyleSettings { Pattern = pattern };
            h.SetColor(aci, r, g, b);
            return h;
        }

        public static readonly string[] CommonPatterns =
        {
            "SOLID", "ANSI31", "ANSI32", "ANSI33", "ANSI34", "ANSI35", "ANSI36", "ANSI37",
            "ANSI38", "NET", "NET3", "CROSS", "DOTS", "DASH", "LINE", "SQUARE",
            "BRICK", "HONEY", "ZIGZAG", "EARTH", "GRAVEL", "AR-SAND", "AR-CONC"
        };
    }

    /// <summary>Вариант выбора для комбобоксов (значение + подпись).</summary>
    public sealed class Choice
    {
        public object Value { get; }
        public string Title { get; }
        public Choice(object value, string title) { Value = value; Title = title; }
        public override string ToString() => Title;
    }
}
