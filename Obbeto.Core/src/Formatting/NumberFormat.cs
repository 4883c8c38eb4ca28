using System;
using System.Globalization;

namespace Obbeto.Core.Formatting
{
    /// <summary>Запись чисел с заданным числом знаков и разделителями.</summary>
    public sealed class NumberFormat
    {
        public int Decimals { get; set; } = 2;
        public string DecimalSeparator { get; set; } = ",";
        /// <summary>Разделитель групп разрядов; пустой — без групп.</summary>
        public string GroupSeparator { get; set; } = "";

        /// <summary>Число с <see cref="Decimals"/> знаками; при <paramref name="sign"/> положительное получает «+».</summary>
        public string Format(double value, bool sign)
        {
            var text = Math.Abs(value).ToString("F" + Math.Max(0, Decimals), CultureInfo.InvariantCulture);
            // A value that rounds to zero gets no sign.
            var zero = text.Trim('0', '.').Length == 0;
            var dot = text.IndexOf('.');
            var whole = dot < 0 ? text : text.Substring(0, dot);
            if (!string.IsNullOrEmpty(GroupSeparator))
                for (var i = whole.Length - 3; i > 0; i -= 3) whole = whole.Insert(i, GroupSeparator);
            var result = dot < 0 ? whole : whole + DecimalSeparator + text.Substring(dot + 1);
            return zero ? result : value < 0 ? "-" + result : sign ? "+" + result : result;
        }
    }
}
