using Clipper2Lib;

namespace Obbeto.Core.Grid
{
    /// <summary>Часть области, попавшая в ячейку сетки.</summary>
    public sealed class GridPiece
    {
        public int Cell { get; internal set; }
        public PathsD Region { get; internal set; }
        public double Area { get; internal set; }
        /// <summary>Ячейка занята целиком.</summary>
        public bool IsFull { get; internal set; }
        /// <summary>Размах вдоль первой оси сетки, м.</summary>
        public double WidthU { get; internal set; }
        /// <summary>Размах вдоль второй оси сетки, м.</summary>
        public double WidthV { get; internal set; }
        /// <summary>Наименьший размах вдоль двух осей сетки.</summary>
        public double MinSide => System.Math.Min(WidthU, WidthV);
    }

    public sealed class MergeProposal
    {
        public int Small { get; internal set; }
        public int Target { get; internal set; }
        public double Shared { get; internal set; }
    }
}
