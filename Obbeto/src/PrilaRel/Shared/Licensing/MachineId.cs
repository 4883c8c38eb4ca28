using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Отпечаток компьютера: «u=…;b=…;w=…» — по составляющей на каждый источник, значения хешированы,
    /// так что серийные номера не уходят в запросы.
    /// </summary>
    internal static class MachineId
    {
        /// <summary>Значения, которые прошивки ставят вместо настоящего серийного номера.</summary>
        private static readonly string[] Placeholders =
        {
            "TO BE FILLED BY O.E.M.", "DEFAULT STRING", "NONE", "N/A", "NOT APPLICABLE", "SYSTEM SERIAL NUMBER",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "03000200-0400-0500-0006-000700080009",
        };

        /// <summary>Отпечаток из составляющих; пустые, нулевые и заглушечные пропускаются. Ни одной годной — null.</summary>
        public static string Compose(IDictionary<string, string> components)
        {
            var parts = new List<string>();
            foreach (var c in components.OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                var value = (c.Value ?? "").Trim().ToUpperInvariant();
                if (value.Trim('0', '-', ' ').Length == 0 || Placeholders.Contains(value))
                {
                    continue;
                }
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(c.Key + ":" + value));
                    parts.Add(c.Key + "=" + BitConverter.ToString(hash, 0, 8).Replace("-", ""));
                }
            }
            return parts.Count == 0 ? null : string.Join(";", parts);
        }

        /// <summary>Годится ли отпечаток для привязки лицензии.</summary>
        public static bool IsUsable(string id) => Parse(id) != null;

        /// <summary>
        /// Тот же компьютер, если совпадает больше половины составляющих лицензии: из четырёх замена
        /// одной (диска, Windows) привязку не сбрасывает.
        /// </summary>
        public static bool Matches(string licensed, string current)
        {
            var was = Parse(licensed);
            var now = Parse(current);
            if (was == null || now == null)
            {
                return false;
            }
            var same = was.Count(p => now.TryGetValue(p.Key, out var v) && v == p.Value);
            return same * 2 > was.Count;
        }

        /// <summary>Составляющие отпечатка по имени; null для пустого или искажённого.</summary>
        private static Dictionary<string, string> Parse(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            var parts = new Dictionary<string, string>();
            foreach (var part in id.Split(';'))
            {
                var pair = part.Split('=');
                if (pair.Length != 2 || pair[0].Length == 0 || pair[1].Length == 0 || parts.ContainsKey(pair[0]))
                {
                    return null;
                }
                parts.Add(pair[0], pair[1]);
            }
            return parts;
        }
    }
}
