/*
 * Plain data holder for the totals of one cartogram calculation. Unlike the settings classes it
 * raises no change notifications.
 */
using System;
using System.Collections.Generic;
using Obbeto.Core.Calculation;

namespace Obbeto.Civil.Model
{
    /// <summary>Итоги одной картограммы (для статистики и плашки в палитре).</summary>
    public sealed class ResultSummary
    {
        public double Fill { get; set; }
        public double Cut { get; set; }
        public double Area { get; set; }
        /// <summary>
        /// The control volumes and the deviation are nullable, so a calculation can leave them
        /// empty.
        /// </summary>
        public double? ControlFill { get; set; }
        public double? ControlCut { get; set; }
        public double? DeviationPercent { get; set; }
        public int Cells { get; set; }
        public int FallbackCells { get; set; }
        public double Seconds { get; set; }
        public DateTime BuiltAt { get; set; }
        public VolumeMethod Method { get; set; }
        /// <summary>
        /// Starts as an empty list and is null only if reassigned.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
