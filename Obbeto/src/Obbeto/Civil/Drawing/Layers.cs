/*
 * Defines the drawing's layer keys as constants carrying the default prefix, and pairs each with a
 * default ACI color and lineweight. Actual replaces the default prefix with a user prefix that has
 * been cleaned of characters not allowed in layer names. The code keeps working with fixed keys
 * while the drawn layer names change.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Obbeto.Civil.Drawing;

/// <summary>Слои чертежа и их стандартные свойства.</summary>
public static class Layers
{
    /// <summary>Префикс слоев по умолчанию.</summary>
    public const string DefaultPrefix = "КГ_";
    public const string Grid = DefaultPrefix + "Сетка";
    public const string Boundary = DefaultPrefix + "Граница";
    public const string Labels = DefaultPrefix + "Отметки";
    public const string Volumes = DefaultPrefix + "Объемы";
    public const string SmallPieces = DefaultPrefix + "Мелкие_квадраты";
    public const string ZeroLine = DefaultPrefix + "Линия_нулевых_работ";
    public const string FillHatch = DefaultPrefix + "Насыпь";
    public const string CutHatch = DefaultPrefix + "Выемка";
    /// <summary>
    /// A key that starts with the default prefix has that prefix swapped for the cleaned one; any
    /// other key gets the cleaned prefix added in front. A null prefix restores the default, so the
    /// key comes back unchanged.
    /// </summary>
    public static string Actual(string key, string prefix)
    {
        var name = key.StartsWith(DefaultPrefix, StringComparison.Ordinal)
            ? key.Substring(DefaultPrefix.Length) : key;
        return CleanPrefix(prefix) + name;
    }

    /// <summary>Убирает из префикса символы, недопустимые в именах слоев.</summary>
    public static string CleanPrefix(string prefix)
    {
        // Listed separators and control characters are removed. Only leading whitespace is
        // trimmed; trailing whitespace is kept.
        if (prefix == null) return DefaultPrefix;
        var sb = new System.Text.StringBuilder();
        foreach (var c in prefix)
            if ("<>/\\\":;?*|,=`".IndexOf(c) < 0 && !char.IsControl(c)) sb.Append(c);
        return sb.ToString().TrimStart();
    }
    public const string Table = DefaultPrefix + "Таблица";

    /// <summary>
    /// EnsureLayers creates the layers in this order. The colors are ACI indices.
    /// </summary>
    internal static readonly (string Key, short Color, LineWeight Lw)[] All =
    {
        (Grid, 8, LineWeight.LineWeight018),
        (Boundary, 30, LineWeight.LineWeight050),
        (Labels, 7, LineWeight.LineWeight018),
        (Volumes, 7, LineWeight.LineWeight025),
        (ZeroLine, 1, LineWeight.LineWeight050),
        (FillHatch, 5, LineWeight.LineWeight000),
        (CutHatch, 1, LineWeight.LineWeight000),
        (Table, 7, LineWeight.LineWeight025),
        (SmallPieces, 6, LineWeight.LineWeight060),
    };
}
