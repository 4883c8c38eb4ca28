/*
 * Holds the user-editable inputs of a volume statement as bindable properties. Each setter goes
 * through Set, so a bound view is notified of every change. Most quantities start at zero. The
 * territory name, the compaction coefficient and the rounding step have non-zero defaults. The
 * manual topsoil total is nullable, so it can stay unset and still be told apart from an entered
 * zero.
 */
using Obbeto.Civil.Infrastructure;

namespace Obbeto.Civil.Model
{
    /// <summary>
    /// Настройки ведомости объёмов. <see cref="HighFloorsFill"/> — поле «В том числе:
    /// для возведения надземных этажей коттеджей».
    /// </summary>
    public sealed class StatementSettings : ObservableObject
    {
        private string _territory = "Территория";
        /// <summary>
        /// One backing field for each displaced-volume property and for HighFloorsFill. All of them
        /// start at 0 until the user enters a value.
        /// </summary>
        private double _buildings, _roads, _railways, _utilities, _drainage, _greening, _highFloors;
        /// <summary>
        /// The compaction coefficient defaults to 0.1 rather than zero.
        /// </summary>
        private double _compaction = 0.1;
        private double _unsuitable;
        private double _topsoilGreening;
        /// <summary>
        /// Null means no total was typed in. A value of 0 is a real entry, not the absence of one.
        /// </summary>
        private double? _topsoilOverride;
        /// <summary>
        /// The rounding step starts at 1.
        /// </summary>
        private double _roundTo = 1;

        public string TerritoryName { get => _territory; set => Set(ref _territory, value); }
        public double DisplacedBuildings { get => _buildings; set => Set(ref _buildings, value); }
        public double DisplacedRoads { get => _roads; set => Set(ref _roads, value); }
        public double DisplacedRailways { get => _railways; set => Set(ref _railways, value); }
        public double DisplacedUtilities { get => _utilities; set => Set(ref _utilities, value); }
        public double DisplacedDrainage { get => _drainage; set => Set(ref _drainage, value); }
        public double DisplacedTopsoilGreening { get => _greening; set => Set(ref _greening, value); }
        public double HighFloorsFill { get => _highFloors; set => Set(ref _highFloors, value); }
        public double CompactionCoefficient { get => _compaction; set => Set(ref _compaction, value); }
        public double UnsuitableSoil { get => _unsuitable; set => Set(ref _unsuitable, value); }
        /// <summary>Общий объём ПРС, заданный вручную.</summary>
        public double? TopsoilTotalOverride { get => _topsoilOverride; set => Set(ref _topsoilOverride, value); }
        public double TopsoilForGreening { get => _topsoilGreening; set => Set(ref _topsoilGreening, value); }
        public double RoundTo { get => _roundTo; set => Set(ref _roundTo, value); }
    }
}
