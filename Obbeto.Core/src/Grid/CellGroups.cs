using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obbeto.Core.Grid
{
    /// <summary>
    /// Группы объединённых ячеек: объединение, разбиение, приведение в
    /// соответствие с сеткой и запись в строку.
    ///
    /// Ячейка без группы — группа из одной.
    /// </summary>
    public sealed class CellGroups
    {
        readonly List<HashSet<int>> _groups = new List<HashSet<int>>();
        /// <summary>
        /// Invariant: every member of a set in _groups maps here to that same set object. Sets are
        /// disjoint, and ungrouped cells have no entry.
        /// </summary>
        readonly Dictionary<int, HashSet<int>> _groupOf = new Dictionary<int, HashSet<int>>();

        public int Count => _groups.Count;
        public IEnumerable<IReadOnlyCollection<int>> Groups => _groups;

        public bool IsGrouped(int cell) => _groupOf.ContainsKey(cell);
        public bool SameGroup(int a, int b) => a == b || (_groupOf.TryGetValue(a, out var g) && g.Contains(b));
        /// <summary>
        /// An ungrouped cell reports itself as a one-element group; nothing is stored for it.
        /// </summary>
        public IReadOnlyCollection<int> Members(int cell) => _groupOf.TryGetValue(cell, out var g) ? (IReadOnlyCollection<int>)g : new[] { cell };

        /// <summary>Объединить ячейки (и группы, которым они принадлежали) в одну новую группу.</summary>
        public void Merge(IEnumerable<int> cells)
        {
            // Existing groups of the given cells are absorbed whole. Fewer than two distinct
            // cells, as in merging a cell with itself, changes nothing.
            var set = new HashSet<int>();
            foreach (var c in cells)
                foreach (var m in Members(c)) set.Add(m);
            if (set.Count < 2) return;
            foreach (var c in set)
                if (_groupOf.TryGetValue(c, out var old)) _groups.Remove(old);
            foreach (var c in set) _groupOf.Remove(c);
            _groups.Add(set);
            foreach (var c in set) _groupOf[c] = set;
        }

        /// <summary>Разобрать группу на отдельные ячейки. Возвращает false, если группы не было.</summary>
        public bool Split(int cell)
        {
            if (!_groupOf.TryGetValue(cell, out var g)) return false;
            _groups.Remove(g);
            foreach (var c in g) _groupOf.Remove(c);
            return true;
        }

        public CellGroups Clone()
        {
            var copy = new CellGroups();
            // Merge builds a new set per group, so the copy shares no sets with this instance.
            foreach (var g in _groups) copy.Merge(g);
            return copy;
        }

        /// <summary>Группа связна, если от любой её ячейки до любой другой можно дойти через соседей из неё же.</summary>
        public static bool Connected(IReadOnlyCollection<int> cells, Func<int, int, bool> adjacent)
        {
            if (cells.Count <= 1) return true;
            var left = new HashSet<int>(cells);
            var queue = new Queue<int>();
            var start = left.First();
            queue.Enqueue(start);
            left.Remove(start);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                // Breadth-first search; adjacent is queried only as (reached cell, remaining
                // cell).
                foreach (var n in left.Where(n => adjacent(c, n)).ToList())
                {
                    left.Remove(n);
                    queue.Enqueue(n);
                }
            }
            return left.Count == 0;
        }

        /// <summary>
        /// Приведение группировки в соответствие с сеткой: ячейки, которых больше
        /// нет, выбрасываются, группа, распавшаяся на несвязные куски,
        /// разбивается. Возвращает число изменений.
        /// </summary>
        public int Normalize(IReadOnlyDictionary<int, GridPiece> pieces, Func<int, int, bool> adjacent)
        {
            var changed = 0;
            // Iterate a snapshot, since Split and Merge change _groups. A group rebuilt here is
            // not visited again.
            foreach (var g in _groups.ToList())
            {
                var kept = g.Where(pieces.ContainsKey).ToList();
                if (kept.Count != g.Count || !Connected(kept, adjacent))
                {
                    // A group that lost cells or became disconnected is dissolved entirely. It is
                    // rebuilt only if the surviving cells are still connected and number at least
                    // 2; otherwise all of them become ungrouped. Either case counts as one change.
                    Split(g.First());
                    changed++;
                    if (kept.Count >= 2 && Connected(kept, adjacent)) Merge(kept);
                }
            }
            return changed;
        }

        /// <summary>
        /// Запись в строку: группы через «|», ячейки через «;», каждая ячейка —
        /// «i,j» в абсолютных номерах сетки (с учётом OriginI/OriginJ).
        /// </summary>
        public string Serialize(CartogramGrid grid)
        {
            var sb = new StringBuilder();
            foreach (var g in _groups)
            {
                if (sb.Length > 0) sb.Append('|');
                sb.Append(string.Join(";", g.OrderBy(c => c).Select(c =>
                {
                    var gc = grid.Cells[c];
                    // Absolute indices: with OriginI = -3, column 5 is written as 2. This keeps
                    // groups valid when the grid is rebuilt with a different origin.
                    return (grid.OriginI + gc.Col).ToString(CultureInfo.InvariantCulture) + "," + (grid.OriginJ + gc.Row).ToString(CultureInfo.InvariantCulture);
                })));
            }
            return sb.ToString();
        }

        public static CellGroups Parse(string text, CartogramGrid grid)
        {
            var result = new CellGroups();
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (var part in text.Split('|'))
            {
                var cells = new List<int>();
                foreach (var token in part.Split(';'))
                {
                    var xy = token.Split(',');
                    // Malformed tokens are skipped. Cells outside the grid are dropped below, and
                    // a group with fewer than two cells left is dropped.
                    if (xy.Length != 2
                        || !int.TryParse(xy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                        || !int.TryParse(xy[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var j))
                        continue;
                    var cell = grid.CellAt(i - grid.OriginI, j - grid.OriginJ);
                    if (cell != null) cells.Add(cell.Index);
                }
                // Groups in the text that share a cell end up as one group, since Merge absorbs
                // existing groups.
                if (cells.Count >= 2) result.Merge(cells);
            }
            return result;
        }
    }
}
