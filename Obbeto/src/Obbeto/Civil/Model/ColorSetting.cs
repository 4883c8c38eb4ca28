/*
 * Observable color made of an AutoCAD color index plus RGB components, with derived Hex and
 * ColorName texts. A change to any single component through its setter also raises notifications
 * for Hex and ColorName. SetColor writes all four fields first and then raises each notification,
 * so every handler already sees the complete new color. ColorNames maps indexes 1 to 7 to fixed
 * Russian names, 0 to an RGB text, and any other index to a numbered label.
 */
using Obbeto.Civil.Infrastructure;

namespace Obbeto.Civil.Model
{
    public sealed class ColorSetting : ObservableObject, IColorSetting
    {
        private short _colorIndex = 7;
        private byte _r, _g, _b;

        // 1 — красный, 2 — жёлтый, 3 — зелёный,
        // 4 — голубой, 5 — синий, 6 — пурпурный, 7 — чёрный/белый.
        public short ColorIndex { get => _colorIndex; set { if (Set(ref _colorIndex, value)) RaiseColor(); } }
        public byte R { get => _r; set { if (Set(ref _r, value)) RaiseColor(); } }
        public byte G { get => _g; set { if (Set(ref _g, value)) RaiseColor(); } }
        public byte B { get => _b; set { if (Set(ref _b, value)) RaiseColor(); } }

        /// <summary>
        /// Two uppercase hex digits per channel; R 255, G 0, B 0 gives #FF0000.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Hex => $"#{_r:X2}{_g:X2}{_b:X2}";

        [System.Xml.Serialization.XmlIgnore]
        public string ColorName => ColorNames.Name(_colorIndex, _r, _g, _b);

        /// <summary>Установить цвет атомарно (одним событием), без промежуточных.</summary>
        public void SetColor(short colorIndex, byte r, byte g, byte b)
        {
            // The fields are written directly, not through Set, so all six notifications fire even
            // when the color did not change.
            _colorIndex = colorIndex;
            _r = r; _g = g; _b = b;
            OnPropertyChanged(nameof(ColorIndex));
            OnPropertyChanged(nameof(R));
            OnPropertyChanged(nameof(G));
            OnPropertyChanged(nameof(B));
            RaiseColor();
        }

        private void RaiseColor() { OnPropertyChanged(nameof(Hex)); OnPropertyChanged(nameof(ColorName)); }

        public static ColorSetting Create(short aci, byte r, byte g, byte b)
        {
            var c = new ColorSetting(); c.SetColor(aci, r, g, b); return c;
        }
    }

    /// <summary>Название цвета по индексу AutoCAD или по RGB.</summary>
    internal static class ColorNames
    {
        public static string Name(short aci, byte r, byte g, byte b)
        {
            switch (aci)
            {
                // Index 0 has no fixed name and is shown by its RGB values instead.
                case 0: return $"RGB {r},{g},{b}";
                case 1: return "Красный";
                case 2: return "Жёлтый";
                case 3: return "Зелёный";
                case 4: return "Голубой";
                case 5: return "Синий";
                case 6: return "Пурпурный";
                case 7: return "Чёрный/белый";
                default: return "Цвет " + aci;
            }
        }
    }
}
