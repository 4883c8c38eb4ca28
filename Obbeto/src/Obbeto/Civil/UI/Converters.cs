/*
 * WPF value converters and a pattern preview item used by the tool palette bindings.
 * NumberConverter shows and parses numbers in ru-RU format. The enum converters compare an enum
 * value with a string parameter to give a bool or a Visibility, and the bool converters map a
 * value to Visibility or invert it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Geometry = System.Windows.Media.Geometry;

namespace Obbeto.Civil.UI;

/// <summary>Конвертеры и модель для палитры окна инструментов.</summary>

public sealed class NumberConverter : IValueConverter
{
    /// <summary>
    /// Numbers use ru-RU rules in both directions, whatever culture the binding passes in.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null) return "";
        // The parameter is a .NET format string that defaults to up to three decimals: 2.5 shows
        // as 2,5 and 1.23456 as 1,235; ints ignore it.
        string format = parameter as string ?? "0.###";
        if (value is double d) return d.ToString(format, Ru);
        if (value is int i) return i.ToString(Ru);
        return value.ToString()!;
    }
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Spaces are dropped and a dot becomes a comma, so both "1 234.5" and "1234,5" parse to
        // 1234.5 under ru-RU.
        string s = ((value as string) ?? "").Trim().Replace(" ", "").Replace('.', ',');
        bool nullable = Nullable.GetUnderlyingType(targetType) != null;
        // Empty text sets a nullable source to null; a non-nullable target, or text that fails to
        // parse, gets UnsetValue instead of a number.
        if (s.Length == 0) return nullable ? null : System.Windows.DependencyProperty.UnsetValue;
        var t = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (t == typeof(int))
            return int.TryParse(s, NumberStyles.Integer, Ru, out int i) ? i : System.Windows.DependencyProperty.UnsetValue;
        return double.TryParse(s, NumberStyles.Float, Ru, out double d) ? d : System.Windows.DependencyProperty.UnsetValue;
    }
}

public sealed class EnumToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value != null && string.Equals(value.ToString(), parameter as string, StringComparison.Ordinal);
    /// <summary>
    /// Only a true value writes back, by parsing the parameter as the target enum; false yields
    /// Binding.DoNothing, so a radio button that is unchecked leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Enum.Parse(targetType, (string)parameter!) : System.Windows.Data.Binding.DoNothing;
}

/// <summary>Enum == параметр -> Visible иначе Collapsed. Префикс «!» — инверсия.</summary>
public sealed class EnumToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        string s = parameter as string ?? "";
        bool inverse = s.StartsWith("!", StringComparison.Ordinal);
        if (inverse) s = s.Substring(1);
        bool match = value != null && string.Equals(value.ToString(), s, StringComparison.Ordinal);
        // The match is XORed with the inverse flag: a value Cut with the parameter "!Cut" matches
        // but is inverted, which gives Collapsed.
        return match ^ inverse ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Логическое значение -> Visible/Collapsed; Invert инвертирует.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null counts as false and any non-bool value as true, so a bound object is shown whenever
        // it is present.
        bool b = value is true;
        if (value != null && value is not bool) b = true;
        return (b ^ Invert) ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything but true, including null, converts to true, and the same holds in both directions.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is true);
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is true);
}

/// <summary>Образец штриховки для показа в списке: геометрия-иконка.</summary>
public sealed class PatternPreview
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public Geometry? Geometry { get; set; }
    /// <summary>
    /// SOLID is compared case-insensitively; the tooltip falls back to the name alone when there is
    /// no description.
    /// </summary>
    public bool IsSolid => string.Equals(Name, "SOLID", StringComparison.OrdinalIgnoreCase);
    public bool HasLines => !IsSolid;
    public string Tooltip => (string.IsNullOrEmpty(Description)) ? Name : $"{Name} — {Description}";
    public override string ToString() => Name;
}
