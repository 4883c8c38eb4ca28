using System.Text;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Ключ лицензии: 25 латинских букв и цифр группами по пять.</summary>
    internal static class LicenseKey
    {
        /// <summary>
        /// Пробелы и дефисы отбрасываются, буквы приводятся к верхнему регистру. Ключ другого вида — null.
        /// </summary>
        public static string Normalize(string key)
        {
            var chars = new StringBuilder();
            foreach (var c in key ?? "")
            {
                if (c == '-' || char.IsWhiteSpace(c))
                {
                    continue;
                }
                var u = char.ToUpperInvariant(c);
                if (!(u >= 'A' && u <= 'Z' || u >= '0' && u <= '9'))
                {
                    return null;
                }
                chars.Append(u);
            }
            if (chars.Length != 25)
            {
                return null;
            }
            for (var i = 20; i > 0; i -= 5)
            {
                chars.Insert(i, '-');
            }
            return chars.ToString();
        }
    }
}
