/*
 * Checks EarthworkStatement.Build and NumberFormat.Format against hand-worked values. The
 * statement cases trace how fill, compaction, cut and roads balance in row 6, so the total row
 * shows equal fill and cut. The format cases cover rounding, separators and the sign.
 */
using System.Linq;
using Obbeto.Core.Formatting;
using Obbeto.Core.Statement;
using Xunit;

namespace Obbeto.Core.Tests
{
    public class StatementAndFormatTests
    {
        [Theory]
        // Fill 1000 + high floors 200 + compaction 120 = 1320 against cut 900 + roads 50 = 950: 370 lacking, in the cut column.
        [InlineData(1000, 900.4, 200, "Недостаток пригодного грунта", null, 370.0, 1320 + 30 + 100 + 0.0, 950 + 370 + 30 + 100.0)]
        // Fill 500 + 50 against cut 900 + 50 = 950: 400 surplus, in the fill column.
        [InlineData(500, 900, 0, "Избыток пригодного грунта", 400.0, null, 550 + 400 + 30 + 100.0, 950 + 30 + 100.0)]
        public void BalanceRowsKeepTheTotalsEqual(double fill, double cut, double high, string title, double? balanceFill, double? balanceCut, double totalFill, double totalCut)
        {
            var rows = EarthworkStatement.Build(new StatementInput
            {
                PlanningFill = fill, PlanningCut = cut, HighFloorsFill = high, DisplacedRoads = 50,
                UnsuitableSoil = 30, TopsoilTotal = 100, TopsoilForGreening = 120
            });
            // Compaction is 0.1 of fill plus high floors (1200 gives 120, row 4's K = 0,1). The
            // expected totals use 900 for a cut of 900.4. Both columns add unsuitable soil 30 and
            // topsoil 100, giving 1450 each in the first case.
            Assert.Equal(17, rows.Count);
            var balance = rows.Single(r => r.Number == "6");
            Assert.Equal((title, balanceFill, balanceCut), (balance.Title, balance.Fill, balance.Cut));
            Assert.Equal("K = 0,1", rows.Single(r => r.Number == "4").Note);
            Assert.Equal(50, rows.Single(r => r.Number == "2").Cut);
            // Greening wants 120 of 100: а takes 100, б reports 20 lacking in the cut column.
            Assert.Equal((100.0, null, 20.0), (rows[rows.Count - 3].Fill, rows[rows.Count - 2].Fill, rows[rows.Count - 2].Cut));
            var total = rows.Last();
            Assert.True(total.IsTotal);
            Assert.Equal((totalFill, totalCut), (total.Fill.Value, total.Cut.Value));
        }

        [Theory]
        [InlineData(1234567.891, 2, ",", " ", false, "1 234 567,89")]
        [InlineData(999.996, 2, ",", " ", true, "+1 000,00")]
        [InlineData(-1234.4, 0, ",", " ", true, "-1 234")]
        [InlineData(1.5, 3, ".", "", true, "+1.500")]
        [InlineData(-0.004, 2, ",", "", true, "0,00")]
        [InlineData(0.004, 2, ",", "", true, "0,00")]
        public void NumberFormatSignAndSeparators(double value, int decimals, string separator, string group, bool sign, string expected)
        {
            // 999.996 rounds to 1 000,00 before the plus is added, while ±0.004 round to zero and
            // get no sign.
            var format = new NumberFormat { Decimals = decimals, DecimalSeparator = separator, GroupSeparator = group };
            Assert.Equal(expected, format.Format(value, sign));
        }
    }
}
