using System;
using System.Collections.Generic;
using Clipper2Lib;
using Obbeto.Core.Geometry;
using Obbeto.Core.Grid;
using Obbeto.Core.Surfaces;

namespace Obbeto.Core.Calculation
{
    /// <summary>Опции расчёта.</summary>
    public sealed class CalcOptions
    {
        public VolumeMethod Method { get; set; }
        public TransitionFormula Transition { get; set; }

        /// <summary>Мощность почвенного слоя, м.</summary>
        public double TopsoilThickness { get; set; }

        /// <summary>
        /// Off by default.
        /// </summary>
        public bool ApplyTopsoilToPlanning { get; set; } = false;

        /// <summary>Вычислять ли контрольные объёмы.</summary>
        public bool ComputeControl { get; set; } = true;

        public bool PolygonEdgeModel { get; set; } = true;

        public bool Parallel { get; set; } = true;

        /// <summary>Оценивать ли высоты на границе площадки (<see cref="BoundaryLabeler"/>).</summary>
        public bool BoundaryLabels { get; set; } = true;

        /// <summary>
        /// Minimum distance, in metres, between boundary labels and from labelled nodes. Values
        /// below 0.001 are raised to 0.001.
        /// </summary>
        public double BoundaryLabelSpacing { get; set; } = 2.0;

        /// <summary>Минимальный поворот контура в вершине, град, при котором вершина получает отметку (<see cref="BoundaryLabeler.Compute"/>).</summary>
        public double BoundaryVertexAngle { get; set; } = 10.0;
    }

    /// <summary>Исходные данные расчёта.</summary>
    public sealed class CalcInput
    {
        /// <summary>
        /// These four must be set before the calculation; they start as null.
        /// </summary>
        public Tin Existing { get; set; } = null!;
        public Tin Proposed { get; set; } = null!;
        public CartogramGrid Grid { get; set; } = null!;
        public PathsD Domain { get; set; } = null!;
        public CalcOptions Options { get; set; } = new();
    }

    /// <summary>Высоты узла: черная, красная и рабочая.</summary>
    public sealed class NodeResult
    {
        public double? Black { get; set; }
        public double? Red { get; set; }
        public double? Work { get; set; }
        /// <summary>
        /// A node that is not Used never gets InDomain set.
        /// </summary>
        public bool Used { get; set; }

        /// <summary>
        /// Узел используется и входит в полную ячейку или лежит внутри области расчёта.
        /// </summary>
        public bool InDomain { get; set; }
    }

    /// <summary>
    /// Точка на границе области расчёта: черная, красная и рабочая отметки, признак вершины контура
    /// и ближайший столбец сетки.
    /// </summary>
    public sealed class BoundaryPoint
    {
        public Vec2 Point { get; set; }
        /// <summary>
        /// Always within 0 to Cols-1.
        /// </summary>
        public int Col { get; set; }
        public double? Black { get; set; }
        public double? Red { get; set; }
        /// <summary>
        /// Red minus black plus the shift, or null when either height is missing.
        /// </summary>
        public double? Work { get; set; }
        /// <summary>
        /// True for a contour vertex, false for the end of a grid line.
        /// </summary>
        public bool IsVertex { get; set; }
    }

    public sealed class CellResult
    {
        public int CellIndex { get; set; }
        public int Col { get; set; }
        public int Row { get; set; }
        public double Area { get; set; }
        /// <summary>
        /// Nodes of a full cell are treated as in the domain.
        /// </summary>
        public bool IsFull { get; set; }
        public double Fill { get; set; }
        public double Cut { get; set; }
        public double FillArea { get; set; }
        public double CutArea { get; set; }
        public double? ControlFill { get; set; }
        public double? ControlCut { get; set; }
        public VolumeMethod MethodUsed { get; set; }

        /// <summary>Область ячейки, обрезанная по области расчёта.</summary>
        public PathsD Domain { get; set; } = null!;
        public PathsD FillRegion { get; set; } = null!;
        public PathsD CutRegion { get; set; } = null!;
    }

    /// <summary>Сводка по столбцу.</summary>
    public sealed class ColumnTotal
    {
        public int Col { get; set; }
        public double Fill { get; set; }
        public double Cut { get; set; }
    }

    /// <summary>Результат расчёта: узлы, ячейки, нулевые линии, точки на границе, столбцы и итоги.</summary>
    public sealed class CartogramResult
    {
        public NodeResult[] Nodes { get; set; } = null!;
        public List<CellResult> Cells { get; } = new();
        public List<List<Vec2>> ZeroLines { get; } = new();
        public List<BoundaryPoint> BoundaryPoints { get; } = new();
        public List<ColumnTotal> Columns { get; } = new();

        public VolumeMethod Method { get; set; }

        /// <summary>Насыпь, выемка и площади.</summary>
        public double TotalFill { get; set; }
        public double TotalCut { get; set; }
        public double TotalArea { get; set; }
        public double FillArea { get; set; }
        public double CutArea { get; set; }

        /// <summary>Контрольные объёмы насыпи и выемки.</summary>
        public double? ControlFill { get; set; }
        public double? ControlCut { get; set; }

        /// <summary>Баланс: насыпь минус выемка.</summary>
        public double Balance => TotalFill - TotalCut;

        public double? ControlDeviationPercent
        {
            get
            {
                // Null unless both control volumes are present.
                if (ControlFill == null || ControlCut == null) return null;
                static double Rel(double a, double b)
                {
                    double dev = Math.Abs(a - b);
                    double scale = Math.Max(Math.Abs(a), Math.Abs(b));
                    // Relative deviation as a percent of the larger magnitude. Under 1 it is taken
                    // as zero so tiny volumes do not inflate it. Example: 1000 against 980 gives
                    // 2.
                    return scale < 1.0 ? 0.0 : dev / scale * 100.0;
                }
                // The worse of the fill and cut deviations.
                return Math.Max(Rel(TotalFill, ControlFill.Value), Rel(TotalCut, ControlCut.Value));
            }
        }

        public int FallbackCells { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> Warnings { get; } = new();
    }
}
