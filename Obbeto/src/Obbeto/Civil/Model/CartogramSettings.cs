/*
 * Settings of one cartogram, bindable through ObservableObject: every setter that goes through Set
 * raises PropertyChanged only on a real change. The fields cover surfaces and boundaries, grid
 * geometry, the route-based layout, merging of small pieces, volume calculation, drawing and
 * labeling, and colors and hatches held as nested observable objects. Some setters couple or clamp
 * values: square cells keep StepY equal to StepX, MinPieceSide and ZeroLinePeriodMm are clamped,
 * and LayerPrefix and ZeroLinetype replace empty input. MmToUnits converts paper millimetres to
 * drawing units through the scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Obbeto.Civil.Infrastructure;
using Obbeto.Core.Calculation;

namespace Obbeto.Civil.Model
{
    /// <summary>Параметры одной картограммы.</summary>
    public sealed class CartogramSettings : ObservableObject
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in format N (32 hex digits, no hyphens); a value
        /// assigned later replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public int Version { get; set; } = 1;
        private string _name = "Картограмма 1";
        private CartogramType _type;
        private EntityRef _existing, _proposed;
        private BoundaryMode _boundary;
        /// <summary>
        /// The lists and the nested color, hatch and statement objects are plain auto-properties.
        /// Replacing them or editing their contents raises no PropertyChanged on this object.
        /// </summary>
        public List<EntityRef> OuterBoundaries { get; set; } = new List<EntityRef>();
        public List<EntityRef> Holes { get; set; } = new List<EntityRef>();

        /// <summary>
        /// Both steps start at 20 drawing units, which agrees with square cells being on by
        /// default.
        /// </summary>
        private double _stepX = 20, _stepY = 20;
        private bool _square = true;
        private bool _autoBase = true;
        private double _baseX, _baseY;
        private RotationMode _rotation;
        private double _angleDeg;

        // Трассовый режим
        private EntityRef _axis;
        private double? _stStart, _stEnd;
        private double _stStep = 20, _wLeft = 20, _wRight = 20, _offStep = 10;

        /// <summary>Автоматически объединять мелкие фрагменты (tiny sliver cells).</summary>
        private bool _autoMerge = true;

        /// <summary>Минимально допустимый размер (габарит) фрагмента сетки в единицах чертежа.</summary>
        private double _minSide = 5.0;

        private VolumeMethod _method;
        private bool _control = true;
        private TransitionFormula _transition;
        private double _topsoil;
        private bool _applyTopsoil;

        private double _scale = 500;       // масштаб 1:500
        private double _labelMm = 2;       // высота текста в мм на бумаге
        private double _volumeMm = 2.5;
        private int _elevDec = 2;
        private int _volDec = 0;
        private string _sep = ",";
        private bool _hatch = true;
        private bool _zero = true;
        private bool _hatchLegend;

        // Вид прорисовки
        private string _layerPrefix = "КГ_";
        private string _zeroLinetype = "DASHED";
        private double _zeroWeight = 0.5;
        private double _zeroPeriod = 9.0;
        private bool _fillHatchOn = true;
        private bool _cutHatchOn = true;

        /// <summary>Допустимые толщины линий, мм.</summary>
        public static readonly double[] LineWeights = { 0.13, 0.18, 0.25, 0.3, 0.35, 0.5, 0.7, 1.00 };

        /// <summary>
        /// Each Value is the boxed double, and each Title formats it with two decimals in ru-RU
        /// culture, so 0.3 shows as "0,30 мм".
        /// </summary>
        public static readonly IReadOnlyList<Choice> WeightChoices = Array.ConvertAll(LineWeights,
            w => new Choice(w, w.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU")) + " мм"));

        private bool _table = true;
        private bool _clip = true;
        private bool _keepMoved = true;
        private bool _boundaryLabels = true;
        private double _minVolume = 0.5; // подписи меньше этого объёма (м³) не выводим

        public string Name { get => _name; set => Set(ref _name, value); }
        public CartogramType Type { get => _type; set => Set(ref _type, value); }
        public EntityRef ExistingSurface { get => _existing; set => Set(ref _existing, value); }
        public EntityRef ProposedSurface { get => _proposed; set => Set(ref _proposed, value); }
        public BoundaryMode Boundary { get => _boundary; set => Set(ref _boundary, value); }

        /// <summary>
        /// While square cells are on, a changed StepX is copied to StepY through StepY's own
        /// setter, which raises its own notification. For example, changing StepX from 20 to 25
        /// gives StepY 25. An unchanged StepX copies nothing.
        /// </summary>
        public double StepX { get => _stepX; set { if (Set(ref _stepX, value) && _square) StepY = value; } }
        public double StepY { get => _stepY; set => Set(ref _stepY, value); }
        /// <summary>
        /// Turning square cells on snaps StepY to the current StepX. Turning them off leaves both
        /// steps as they are.
        /// </summary>
        public bool SquareCells { get => _square; set { if (Set(ref _square, value) && value) StepY = StepX; } }
        public bool AutoBasePoint { get => _autoBase; set => Set(ref _autoBase, value); }
        public double BaseX { get => _baseX; set => Set(ref _baseX, value); }
        public double BaseY { get => _baseY; set => Set(ref _baseY, value); }
        public RotationMode Rotation { get => _rotation; set => Set(ref _rotation, value); }
        public double AngleDeg { get => _angleDeg; set => Set(ref _angleDeg, value); }

        public EntityRef Axis { get => _axis; set => Set(ref _axis, value); }
        public double? StationStart { get => _stStart; set => Set(ref _stStart, value); }
        public double? StationEnd { get => _stEnd; set => Set(ref _stEnd, value); }
        public double StationStep { get => _stStep; set => Set(ref _stStep, value); }
        public double WidthLeft { get => _wLeft; set => Set(ref _wLeft, value); }
        public double WidthRight { get => _wRight; set => Set(ref _wRight, value); }
        public double OffsetStep { get => _offStep; set => Set(ref _offStep, value); }

        public bool AutoMergeSmall { get => _autoMerge; set => Set(ref _autoMerge, value); }
        /// <summary>
        /// Negative input is clamped to 0 before the comparison. Setting -3 stores 0 and raises a
        /// change only if the value was not already 0.
        /// </summary>
        public double MinPieceSide { get => _minSide; set => Set(ref _minSide, Math.Max(0, value)); }

        public VolumeMethod Method { get => _method; set => Set(ref _method, value); }
        public bool ComputeControl { get => _control; set => Set(ref _control, value); }
        public TransitionFormula Transition { get => _transition; set => Set(ref _transition, value); }
        public double TopsoilThickness { get => _topsoil; set => Set(ref _topsoil, value); }
        public bool ApplyTopsoil { get => _applyTopsoil; set => Set(ref _applyTopsoil, value); }

        public double Scale { get => _scale; set => Set(ref _scale, value); }
        public double LabelHeightMm { get => _labelMm; set => Set(ref _labelMm, value); }
        public double VolumeHeightMm { get => _volumeMm; set => Set(ref _volumeMm, value); }
        public int ElevationDecimals { get => _elevDec; set => Set(ref _elevDec, value); }
        public int VolumeDecimals { get => _volDec; set => Set(ref _volDec, value); }
        public string DecimalSeparator { get => _sep; set => Set(ref _sep, value); }
        public bool DrawHatch { get => _hatch; set => Set(ref _hatch, value); }
        public bool DrawZeroLine { get => _zero; set => Set(ref _zero, value); }

        /// <summary>Префикс имён слоёв картограммы.</summary>
        public string LayerPrefix { get => _layerPrefix; set => Set(ref _layerPrefix, value ?? ""); }

        /// <summary>Стиль линии нулевой изолинии.</summary>
        public string ZeroLinetype { get => _zeroLinetype; set => Set(ref _zeroLinetype, string.IsNullOrWhiteSpace(value) ? "DASHED" : value); }
        /// <summary>Толщина линии нулевой изолинии, мм.</summary>
        public double ZeroLineWeightMm { get => _zeroWeight; set => Set(ref _zeroWeight, value); }
        /// <summary>Период пунктира (длина штриха+промежутка), мм на бумаге.</summary>
        public double ZeroLinePeriodMm { get => _zeroPeriod; set => Set(ref _zeroPeriod, Math.Max(0.5, value)); }

        /// <summary>Цвет линии нулевой изолинии.</summary>
        public ColorSetting ZeroLineColor { get; set; } = ColorSetting.Create(1, 255, 0, 0);
        /// <summary>Заливка насыпи.</summary>
        public bool DrawFillHatch { get => _fillHatchOn; set => Set(ref _fillHatchOn, value); }

        /// <summary>Выносить обозначения штриховки в таблицу.</summary>
        public bool HatchLegendInTable { get => _hatchLegend; set => Set(ref _hatchLegend, value); }
        public bool DrawCutHatch { get => _cutHatchOn; set => Set(ref _cutHatchOn, value); }
        public bool DrawSummaryTable { get => _table; set => Set(ref _table, value); }
        public bool ClipGridToBoundary { get => _clip; set => Set(ref _clip, value); }
        public bool KeepMovedLabels { get => _keepMoved; set => Set(ref _keepMoved, value); }
        public bool BoundaryLabels { get => _boundaryLabels; set => Set(ref _boundaryLabels, value); }

        public bool ThinBoundaryLabels { get => _thinBoundaryLabels; set => Set(ref _thinBoundaryLabels, value); }
        private bool _thinBoundaryLabels;
        public double MinVolumeLabel { get => _minVolume; set => Set(ref _minVolume, value); }

        /// <summary>
        /// The label colors default to indexes 1, 7 and 5 with their RGB values. Create sets each
        /// one in a single step.
        /// </summary>
        public ColorSetting RedLabelColor { get; set; } = ColorSetting.Create(1, 255, 0, 0);
        public ColorSetting BlackLabelColor { get; set; } = ColorSetting.Create(7, 0, 0, 0);
        public ColorSetting WorkLabelColor { get; set; } = ColorSetting.Create(5, 0, 0, 255);
        /// <summary>
        /// Both hatches default to ANSI31 and differ only in color: index 5 for fill and index 1
        /// for cut.
        /// </summary>
        public HatchStyleSettings FillHatch { get; set; } = HatchStyleSettings.Create("ANSI31", 5, 0, 0, 255);
        public HatchStyleSettings CutHatch { get; set; } = HatchStyleSettings.Create("ANSI31", 1, 255, 0, 0);

        public StatementSettings Statement { get; set; } = new StatementSettings();

        /// <summary>Итоги последнего расчёта — для общих результатов в палитре.</summary>
        public ResultSummary LastResult { get; set; }

        /// <summary>
        /// Kept out of XML serialization because it is derived from Scale. At 1:500 it is 500 /
        /// 1000 = 0.5, so a 2 mm text height becomes 1 drawing unit.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double MmToUnits => Scale / 1000.0;
    }
}
