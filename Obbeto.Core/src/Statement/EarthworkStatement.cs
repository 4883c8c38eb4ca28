/*
 * Turns a set of earthwork volumes into the rows of a cut-and-fill statement: numbered items,
 * their sub-items and a grand total. Build rounds each input and derives the subtotals, the
 * compaction correction and the balancing rows, placing each value in the fill or cut column.
 * Values that are zero become null, which prints as an empty cell. Both columns of the last row
 * come out equal, because every balancing row adds the difference to the smaller side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obbeto.Core.Statement
{
    /// <summary>Исходные объемы (все значения -- модули объемов, м3).</summary>
    public sealed class StatementInput
    {
        public string TerritoryName { get; set; } = "Территория";
        /// <summary>Насыпь на планировку.</summary>
        public double PlanningFill { get; set; }
        /// <summary>Выемка с планировки.</summary>
        public double PlanningCut { get; set; }
        public double DisplacedBuildings { get; set; }
        public double DisplacedRoads { get; set; }
        public double DisplacedRailways { get; set; }
        public double DisplacedUtilities { get; set; }
        public double DisplacedDrainage { get; set; }
        public double DisplacedTopsoilGreening { get; set; }
        public double HighFloorsFill { get; set; }
        public double UnsuitableSoil { get; set; }
        public double TopsoilTotal { get; set; }
        public double TopsoilForGreening { get; set; }
        /// <summary>Поправка на уплотнение грунта, доля (0.1 = 10%); 0 -- без поправки.</summary>
        public double CompactionCoefficient { get; set; } = 0.1;
        /// <summary>Округление значений, м3; 0 -- без округления. По умолчанию 1.</summary>
        public double RoundTo { get; set; } = 1.0;
    }

    /// <summary>Строка ведомости; null в Fill/Cut -- пустая графа.</summary>
    public sealed class StatementRow
    {
        public string Number { get; set; }       // «1», «2», «а»
        public string Title { get; set; }
        public double? Fill { get; set; }
        public double? Cut { get; set; }
        public bool InParentheses { get; set; }  // пункт в скобках = входит в вышестоящий пункт
        public int Level { get; set; }
        public string Note { get; set; }
        public bool IsTotal { get; set; }
    }

    public static class EarthworkStatement
    {
        public const string Title = "Ведомость объемов земляных масс";

        public static List<StatementRow> Build(StatementInput s)
        {
            // Rounds to the nearest multiple of RoundTo, with halves going away from zero. With
            // RoundTo 1, 12.5 becomes 13; with RoundTo 5, 12 becomes 10 (12 / 5 = 2.4, rounded to
            // 2). A RoundTo of zero or less leaves the value unchanged.
            double R(double v) => s.RoundTo > 0
                ? System.Math.Round(v / s.RoundTo, MidpointRounding.AwayFromZero) * s.RoundTo
                : v;
            // A value within 1e-9 of zero gives null, so the cell stays empty; any other value
            // goes through R.
            double? N(double v) => System.Math.Abs(v) < 1e-9 ? (double?)null : R(v);

            var rows = new List<StatementRow>();
            double planFill = R(s.PlanningFill);
            double planCut = R(s.PlanningCut);
            rows.Add(new StatementRow { Number = "1", Title = "Грунт планировки территории", Fill = N(planFill), Cut = N(planCut) });

            var displaced = new (string Number, string Name, double Value)[]
            {
                ("а", "подземных частей зданий (сооружений)", R(s.DisplacedBuildings)),
                ("б", "автодорожных покрытий", R(s.DisplacedRoads)),
                ("в", "железнодорожных путей", R(s.DisplacedRailways)),
                ("г", "подземных сетей", R(s.DisplacedUtilities)),
                ("д", "водоотводных сооружений", R(s.DisplacedDrainage)),
                ("е", "плодородной почвы на участках озеленения", R(s.DisplacedTopsoilGreening)),
            };
            // The subtotal adds up the already rounded sub-items, so row 2 equals the sum of the
            // printed sub-rows а–е.
            double displacedTotal = 0;
            foreach (var d in displaced)
                displacedTotal += d.Value;
            rows.Add(new StatementRow { Number = "2", Title = "Вытесненный грунт, в т.ч. при устройстве:", Cut = N(displacedTotal) });
            foreach (var d in displaced)
                rows.Add(new StatementRow { Number = d.Number, Title = d.Name, Cut = N(d.Value), InParentheses = true, Level = 1 });

            double high = R(s.HighFloorsFill);
            rows.Add(new StatementRow { Number = "3", Title = "Грунт для устройства высоких полов зданий и обвалования сооружений", Fill = N(high) });

            // The correction applies to fill only: planning fill plus high floors, times the
            // coefficient. For example, (1000 + 200) × 0.1 = 120 m3. A coefficient of 0 gives an
            // empty cell.
            double correction = R((planFill + high) * s.CompactionCoefficient);
            // The note formats K with the ru-RU culture, so 0.1 is shown as "K = 0,1". There is no
            // note when the coefficient is not positive.
            rows.Add(new StatementRow
            {
                Number = "4",
                Title = "Поправка на уплотнение",
                Fill = N(correction),
                Note = s.CompactionCoefficient > 0
                    ? "K = " + s.CompactionCoefficient.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU"))
                    : null,
            });

            double totalFill = planFill + high + correction;
            double totalCut = planCut + displacedTotal;
            rows.Add(new StatementRow { Number = "5", Title = "Всего пригодного грунта", Fill = N(totalFill), Cut = N(totalCut) });

            double surplus = 0, shortage = 0;
            string balanceTitle;
            // At most one of surplus and shortage is non-zero. The difference goes into the column
            // of the smaller total: if fill is 1200 and cut is 900, the shortage of 300 goes into
            // the cut column. Equal totals take this branch and leave row 6 empty.
            if (totalFill >= totalCut)
            {
                shortage = totalFill - totalCut;
                balanceTitle = "Недостаток пригодного грунта";
            }
            else
            {
                surplus = totalCut - totalFill;
                balanceTitle = "Избыток пригодного грунта";
            }
            rows.Add(new StatementRow { Number = "6", Title = balanceTitle, Fill = N(surplus), Cut = N(shortage) });

            // Unsuitable soil is entered with the same value in both columns, so it adds equally
            // to both sides of the final row.
            double unsuitable = R(s.UnsuitableSoil);
            rows.Add(new StatementRow
            {
                Number = "7",
                Title = "Грунт, не пригодный для устройства насыпи оснований зданий, сооружений и подлежащий удалению с территории",
                Fill = N(unsuitable),
                Cut = N(unsuitable),
            });

            double topTotal = R(s.TopsoilTotal);
            double topUsed = R(s.TopsoilForGreening);
            // Topsoil is also entered in both columns. Sub-item а caps greening use at the
            // available stock. Sub-item б shows the leftover in fill or, when greening needs more,
            // the deficit in cut. For example, a stock of 500 and a need of 650 give а = 500 and a
            // deficit of 150.
            rows.Add(new StatementRow { Number = "8", Title = "Плодородный грунт, всего, в т.ч.:", Fill = N(topTotal), Cut = N(topTotal) });
            rows.Add(new StatementRow { Number = "а", Title = "используемый для озеленения территории", Fill = N(System.Math.Min(topUsed, topTotal)), InParentheses = true, Level = 1 });
            if (topTotal < topUsed)
                rows.Add(new StatementRow { Number = "б", Title = "недостаток плодородного грунта", Cut = N(topUsed - topTotal), InParentheses = true, Level = 1 });
            else
                rows.Add(new StatementRow { Number = "б", Title = "избыток плодородного грунта", Fill = N(topTotal - topUsed), InParentheses = true, Level = 1 });

            // Both totals add the same unsuitable and topsoil amounts to the balanced pair from
            // rows 5 and 6. With fill 1200, cut 900, unsuitable 50 and topsoil 500: 1200 + 0 + 50
            // + 500 = 1750 and 900 + 300 + 50 + 500 = 1750.
            double grandFill = totalFill + surplus + unsuitable + topTotal;
            double grandCut = totalCut + shortage + unsuitable + topTotal;
            rows.Add(new StatementRow { Number = "9", Title = "Итого перерабатываемого грунта", Fill = N(grandFill), Cut = N(grandCut), IsTotal = true });

            return rows;
        }
    }
}
