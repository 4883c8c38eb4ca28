/*
 * Acts as the WPF view model for a cartogram dialog running inside AutoCAD. It reads TIN surfaces
 * and saved cartogram settings from the active drawing and tracks one selected settings object,
 * Current. It exposes that object's fill, cut, balance, contours and statement rows as formatted
 * text. User actions go through Run, which marks the model busy and executes the drawing work in
 * the document's command context; picks, builds and grid edits then call RefreshAll to re-raise
 * every derived property. Whether a command is enabled depends on IsBusy, HasCurrent, whether a
 * result exists and the license state, which is re-read on license events and on a one-minute
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Obbeto.Civil.CivilIo;
using Obbeto.Civil.Drawing;
using Obbeto.Civil.Infrastructure;
using Obbeto.Civil.Model;
using Obbeto.Civil.Services;
using Obbeto.Civil.Storage;
using Obbeto.Core.Formatting;
using Obbeto.Core.Statement;
using Microsoft.Win32;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Obbeto.Civil.UI
{
    /// <summary>
    /// Связывает диалог с картограммой чертежа.
    /// </summary>
    public sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Settings loaded from the drawing by Reload, plus any created in memory by NewCartogram.
        /// Reload and DeleteCartogram add the selected settings to this list when it is missing, so
        /// Current is normally a member.
        /// </summary>
        public ObservableCollection<CartogramSettings> Cartograms { get; } =
            new ObservableCollection<CartogramSettings>();

        /// <summary>
        /// TIN surfaces of the active drawing. PickSurface appends a picked surface only if no
        /// equal entry exists, so settings end up referencing the listed instance.
        /// </summary>
        public ObservableCollection<EntityRef> Surfaces { get; } =
            new ObservableCollection<EntityRef>();

        /// <summary>
        /// Display rows that RefreshStatement rebuilds from scratch whenever the selection, its
        /// statement or the topsoil thickness changes.
        /// </summary>
        public ObservableCollection<StatementRowView> StatementRows { get; } =
            new ObservableCollection<StatementRowView>();

        /// <summary>
        /// Copy of the current result's warnings, cleared and refilled on every RefreshAll.
        /// </summary>
        public ObservableCollection<string> Warnings { get; } =
            new ObservableCollection<string>();

        /// <summary>Палитра штриховок. Список считается один раз.</summary>
        public IReadOnlyList<PatternPreview> HatchPatterns => _patterns ?? (_patterns = UI.HatchPatterns.Load(
            PatFile(), HatchStyleSettings.CommonPatterns));
        /// <summary>
        /// Static, so it is shared by all instances and filled on the first read of HatchPatterns;
        /// later reads reuse it even after the active drawing changes.
        /// </summary>
        static List<PatternPreview> _patterns;

        /// <summary>
        /// Looks up the standard ISO hatch pattern file through the host's file search, using the
        /// active drawing's database when one is open. Any exception yields null, which is passed
        /// unchanged to the pattern loader.
        /// </summary>
        static string PatFile()
        {
            try
            {
                var doc = AcAp.DocumentManager.MdiActiveDocument;
                return HostApplicationServices.Current.FindFile(
                    "acadiso.pat", doc?.Database, FindFileHint.Default);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Receives the color setting as its command parameter; it is disabled for parameters that
        /// are not IColorSetting and while busy.
        /// </summary>
        public ICommand PickColorCommand { get; }

        /// <summary>Выбирает цвет: палитра AutoCAD или TrueColor.</summary>
        void PickColor(IColorSetting st)
        {
            if (st == null) return;
            // A positive ColorIndex means an ACI palette color; zero or a negative value falls
            // back to the stored RGB triple, so the dialog opens on whichever form is stored.
            var cur = st.ColorIndex > 0
                ? Color.FromColorIndex(ColorMethod.ByAci, st.ColorIndex)
                : Color.FromRgb(st.R, st.G, st.B);

            // ByBlock and ByLayer are hidden because the setting can hold only a palette index or
            // an RGB triple.
            var dlg = new Autodesk.AutoCAD.Windows.ColorDialog
            {
                Color = cur,
                IncludeByBlockByLayer = false
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var c = dlg.Color;
            var rgb = c.ColorValue;
            // A palette pick keeps its index together with the RGB it resolves to; a true color
            // stores index 0. For example, ACI 1 stores (1, r, g, b), while RGB 10,20,30 stores
            // (0, 10, 20, 30), and the next PickColor reopens on that RGB.
            st.SetColor(c.IsByAci ? c.ColorIndex : (short)0, rgb.R, rgb.G, rgb.B);

            // Changing a style does not redraw existing graphics, so when a result exists the
            // status asks the user to rebuild.
            if (HasResult)
                SetStatus("Стиль изменён — нажмите «Перестроить», чтобы применить");
        }

        CartogramSettings _current;
        /// <summary>
        /// Switching settings detaches both handlers from the previous object and its Statement
        /// before attaching them to the new one, so edits to a deselected cartogram no longer
        /// update the dialog. Statement is dereferenced, so any non-null settings must have one.
        /// </summary>
        public CartogramSettings Current
        {
            get => _current;
            set
            {
                // Reassigning the same object returns early, which avoids a second subscription
                // and a needless full refresh.
                if (ReferenceEquals(_current, value)) return;
                if (_current != null)
                {
                    _current.PropertyChanged -= OnCurrentChanged;
                    _current.Statement.PropertyChanged -= OnStatementChanged;
                }
                _current = value;
                if (_current != null)
                {
                    _current.PropertyChanged += OnCurrentChanged;
                    _current.Statement.PropertyChanged += OnStatementChanged;
                }
                OnPropertyChanged(nameof(Current));
                OnPropertyChanged(nameof(HasCurrent));
                // Re-raises every derived property and reloads grid state, linetypes, warnings and
                // the statement for the new selection.
                RefreshAll();
            }
        }

        public bool HasCurrent => _current != null;

        /// <summary>
        /// Read live from the document manager and never notified; commands that test it are
        /// re-evaluated when CommandManager requeries.
        /// </summary>
        public bool HasDocument => AcAp.DocumentManager.MdiActiveDocument != null;

        string _documentName;
        public string DocumentName
        {
            get => _documentName;
            private set => Set(ref _documentName, value);
        }

        string _status = "Готово";
        public string Status
        {
            get => _status;
            private set => Set(ref _status, value);
        }

        bool _statusIsError;
        public bool StatusIsError
        {
            get => _statusIsError;
            private set => Set(ref _statusIsError, value);
        }

        bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Most command predicates test !IsBusy, so every CanExecute is re-run, but only
                // when Set reports a real change.
                if (Set(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested();
            }
        }

        // --- Лицензия ------------------------------------------------------
        string _licenseKey = "";
        bool _licenseBusy;
        bool _licenseEntryOpen;        // форма ключа открыта по кнопке
        string _licenseError;
        /// <summary>
        /// Ticks once a minute, so the expiry of a trial or a license shows up without any user
        /// action.
        /// </summary>
        System.Windows.Threading.DispatcherTimer _licenseTimer;

        /// <summary>
        /// Each license property queries the license service on every read; RefreshLicense raises
        /// all of their notifications together.
        /// </summary>
        public string LicenseText => Licensing.LicenseService.Check().Message;

        public bool LicenseOk => Licensing.LicenseService.CanUse;

        public bool LicenseIsTrial => Licensing.LicenseService.Check().State
            == PrilaRel.Shared.Licensing.LicenseState.Trial;

        public bool LicenseBlocked => !Licensing.LicenseService.CanUse;

        /// <summary>Форма ключа: сразу без пробной лицензии, иначе — по кнопке «Ввести ключ».</summary>
        public bool LicenseEntryVisible => LicenseBlocked || _licenseEntryOpen;

        /// <summary>
        /// A trial can be offered only in the NotActivated state.
        /// </summary>
        public bool CanStartTrial => Licensing.LicenseService.Check().State
            == PrilaRel.Shared.Licensing.LicenseState.NotActivated;

        /// <summary>
        /// Every state other than NotActivated and TrialExpired falls to the generic
        /// invalid-license title.
        /// </summary>
        public string LicenseTitle
        {
            get
            {
                switch (Licensing.LicenseService.Check().State)
                {
                    case PrilaRel.Shared.Licensing.LicenseState.NotActivated: return "Активируйте плагин";
                    case PrilaRel.Shared.Licensing.LicenseState.TrialExpired: return "Пробный период закончился";
                    default: return "Лицензия недействительна";
                }
            }
        }

        /// <summary>
        /// The default branch builds its hint from the service's current message followed by a
        /// request to enter a key.
        /// </summary>
        public string LicenseHint
        {
            get
            {
                switch (Licensing.LicenseService.Check().State)
                {
                    case PrilaRel.Shared.Licensing.LicenseState.NotActivated:
                        return "Начните бесплатный пробный период на 3 дня — все возможности без ограничений — " +
                               "или введите ключ лицензии.";
                    case PrilaRel.Shared.Licensing.LicenseState.TrialExpired:
                        return "Построенные картограммы остаются в чертежах. Чтобы создавать и изменять " +
                               "картограммы, введите ключ лицензии.";
                    default:
                        return Licensing.LicenseService.Check().Message + ". Введите ключ лицензии.";
                }
            }
        }

        public string LicenseKey
        {
            get => _licenseKey;
            // Editing the key clears any earlier error, but only when the value actually changes.
            set { if (Set(ref _licenseKey, value)) LicenseError = null; }
        }

        public string LicenseError
        {
            get => _licenseError;
            private set => Set(ref _licenseError, value);
        }

        public bool LicenseBusy
        {
            get => _licenseBusy;
            // All license commands test this flag, so every CanExecute is requeried when it
            // changes.
            private set { if (Set(ref _licenseBusy, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public ICommand StartTrialCommand { get; private set; }
        public ICommand ActivateCommand { get; private set; }
        public ICommand OfflineRequestCommand { get; private set; }
        public ICommand ImportLicenseCommand { get; private set; }
        public ICommand ToggleLicenseEntryCommand { get; private set; }

        /// <summary>
        /// Called at the end of the constructor. It assigns the license commands through their
        /// private setters and hooks the two triggers that keep the license display current.
        /// </summary>
        void InitLicense()
        {
            StartTrialCommand = new RelayCommand(StartTrial, () => !LicenseBusy && CanStartTrial);
            // Online activation and the offline request both need a non-blank key; import needs
            // only that no license call is running.
            ActivateCommand = new RelayCommand(Activate, () => !LicenseBusy && !string.IsNullOrWhiteSpace(LicenseKey));
            OfflineRequestCommand = new RelayCommand(SaveOfflineRequest, () => !LicenseBusy && !string.IsNullOrWhiteSpace(LicenseKey));
            ImportLicenseCommand = new RelayCommand(ImportLicense, () => !LicenseBusy);
            // Flips the key form open or closed; LicenseEntryVisible stays true regardless while
            // the license is blocked.
            ToggleLicenseEntryCommand = new RelayCommand(() => { _licenseEntryOpen = !_licenseEntryOpen; OnPropertyChanged(nameof(LicenseEntryVisible)); });

            // License-change events from the service and the one-minute timer both funnel into
            // RefreshLicense.
            Licensing.LicenseService.Changed += (s, e) => RefreshLicense();
            _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _licenseTimer.Tick += (s, e) => RefreshLicense();
            _licenseTimer.Start();
        }

        void RefreshLicense()
        {
            // Every property derived from the license state is raised, including the title, hint
            // and form visibility.
            foreach (var p in new[] { nameof(LicenseText), nameof(LicenseOk), nameof(LicenseIsTrial),
                nameof(LicenseBlocked), nameof(LicenseEntryVisible), nameof(CanStartTrial), nameof(LicenseTitle), nameof(LicenseHint) })
                OnPropertyChanged(p);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs through LicenseAction, so any failure becomes LicenseError and the busy flag is
        /// always cleared afterwards.
        /// </summary>
        async void StartTrial() => await LicenseAction(async () =>
        {
            await Licensing.LicenseService.StartTrialAsync();
            SetStatus("Пробный период начат — все возможности доступны 3 дня");
        });

        /// <summary>
        /// On success the key form closes and the field is emptied, which also clears LicenseError.
        /// On failure LicenseAction records the message and leaves the typed key in place for
        /// correction.
        /// </summary>
        async void Activate() => await LicenseAction(async () =>
        {
            var st = await Licensing.LicenseService.ActivateAsync(LicenseKey);
            _licenseEntryOpen = false;
            LicenseKey = "";
            SetStatus(st.Message);
        });

        /// <summary>
        /// Wraps an asynchronous license call. It sets busy, clears the error and awaits the
        /// action. A license exception shows its own message; any other exception gets a prefixed
        /// message. Busy is then cleared and the license properties re-raised in every case.
        /// </summary>
        async System.Threading.Tasks.Task LicenseAction(Func<System.Threading.Tasks.Task> action)
        {
            LicenseBusy = true;
            LicenseError = null;
            try { await action(); }
            catch (PrilaRel.Shared.Licensing.LicenseException ex) { LicenseError = ex.Message; }
            catch (Exception ex) { LicenseError = "Ошибка: " + ex.Message; }
            finally { LicenseBusy = false; RefreshLicense(); }
        }

        /// <summary>
        /// Builds the request from the typed key before showing the dialog, so a rejected key fails
        /// without opening it; cancelling the dialog writes nothing.
        /// </summary>
        void SaveOfflineRequest()
        {
            LicenseError = null;
            try
            {
                var req = Licensing.LicenseService.CreateOfflineRequest(LicenseKey);
                var dlg = new SaveFileDialog
                {
                    Title = "Сохранить запрос активации",
                    FileName = "Запрос активации Картограмма.req",
                    Filter = "Запрос активации (*.req)|*.req"
                };
                if (dlg.ShowDialog() != true) return;
                // Written as UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(dlg.FileName, req, new System.Text.UTF8Encoding(false));
                SetStatus("Запрос сохранён. Загрузите его на prilarel.ru с компьютера с интернетом " +
                    "и получите файл лицензии");
            }
            catch (PrilaRel.Shared.Licensing.LicenseException ex) { LicenseError = ex.Message; }
            catch (Exception ex) { LicenseError = "Не удалось сохранить запрос: " + ex.Message; }
        }

        /// <summary>
        /// The file dialog opens first, and cancelling returns without refreshing. Read and import
        /// errors land in LicenseError, and RefreshLicense runs after both success and failure.
        /// </summary>
        void ImportLicense()
        {
            LicenseError = null;
            var dlg = new OpenFileDialog
            {
                Title = "Файл лицензии PrilaRel",
                Filter = "Файл лицензии (*.lic)|*.lic|Все файлы (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var st = Licensing.LicenseService.Import(System.IO.File.ReadAllText(dlg.FileName));
                _licenseEntryOpen = false;
                SetStatus(st.Message);
            }
            catch (PrilaRel.Shared.Licensing.LicenseException ex) { LicenseError = ex.Message; }
            catch (Exception ex) { LicenseError = "Не удалось загрузить файл: " + ex.Message; }
            RefreshLicense();
        }

        public string Version => "v" + typeof(MainViewModel).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Shows the actual grid and volume layer names that Layers.Actual produces for the current
        /// prefix; the text is empty when nothing is selected.
        /// </summary>
        public string LayerExample => HasCurrent
            ? "Например: " + Layers.Actual(Layers.Grid, Current.LayerPrefix) + ", " +
              Layers.Actual(Layers.Volumes, Current.LayerPrefix) +
              ". Прежние слои останутся в чертеже — их можно удалить командой ОЧИСТИТЬ."
            : "";

        // --- Контуры ---------------------------------------------------------

        public string OuterText => HasCurrent ? ContourCount(Current.OuterBoundaries) : "";
        /// <summary>
        /// Both texts come from ContourCount over their own list and are empty without a selection.
        /// </summary>
        public string HolesText => HasCurrent ? ContourCount(Current.Holes) : "";

        /// <summary>Сколько выбрано и сколько из них включено в расчёт.</summary>
        string ContourCount(List<EntityRef> list)
        {
            string word = ContourPhrase(list.Count);
            int on = list.Count(r => r.Enabled);
            // With every contour enabled only the count phrase is shown; otherwise the enabled
            // number is appended. For example, 5 contours with 3 enabled give the five-contours
            // phrase followed by "включено 3".
            return on == list.Count ? word : $"{word}, включено {on.ToString(Ru)}";
        }

        /// <summary>Список выбранных контуров строится при каждом обращении: ячейки списка
        /// связаны с объектами и не должны переиспользоваться между перестроениями.</summary>
        public List<EntityRef> OuterItems => HasCurrent ? Watch(Current.OuterBoundaries) : EmptyList();
        /// <summary>
        /// Like OuterItems, this returns a fresh copy on each read, so each read hands the view a
        /// new list instance.
        /// </summary>
        public List<EntityRef> HolesItems => HasCurrent ? Watch(Current.Holes) : EmptyList();

        public bool HasOuterItems => HasCurrent && Current.OuterBoundaries.Count > 0;
        public bool HasHolesItems => HasCurrent && Current.Holes.Count > 0;

        static List<EntityRef> EmptyList() => new List<EntityRef>();

        /// <summary>
        /// Hooks OnContourChanged on every contour, so toggling Enabled updates the count texts,
        /// then returns a new list copy for the view.
        /// </summary>
        List<EntityRef> Watch(List<EntityRef> list)
        {
            foreach (var r in list)
            {
                r.PropertyChanged -= OnContourChanged;   // не регистрировать подписку повторно
                r.PropertyChanged += OnContourChanged;
            }
            return list.ToList();
        }

        /// <summary>
        /// A change to any watched contour refreshes both count texts, because the handler does not
        /// know which list the sender is in.
        /// </summary>
        void OnContourChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(OuterText));
            OnPropertyChanged(nameof(HolesText));
        }

        /// <summary>
        /// Raises every contour-related property, including the item lists, which get rebuilt and
        /// re-watched on their next read.
        /// </summary>
        void RaiseContours()
        {
            foreach (var p in new[] { nameof(OuterText), nameof(HolesText), nameof(OuterItems), nameof(HolesItems),
                                      nameof(HasOuterItems), nameof(HasHolesItems) })
                OnPropertyChanged(p);
        }

        /// <summary>
        /// Removes the reference from both lists, because one command serves both lists. When no
        /// outer boundary remains, the boundary mode falls back to surface overlap.
        /// </summary>
        void RemoveContour(EntityRef r)
        {
            if (r == null || !HasCurrent) return;
            Current.OuterBoundaries.Remove(r);
            Current.Holes.Remove(r);
            if (Current.OuterBoundaries.Count == 0) Current.Boundary = BoundaryMode.SurfaceOverlap;
            RaiseContours();
        }

        /// <summary>
        /// Parameterized by the row's EntityRef; assigned in the constructor through its private
        /// setter.
        /// </summary>
        public ICommand RemoveContourCommand { get; private set; }

        /// <summary>
        /// Auto mode shows a fixed caption; otherwise the coordinates use up to three decimals in
        /// Russian format, so 1234.5 shows as 1234,5.
        /// </summary>
        public string BaseText => HasCurrent
            ? (Current.AutoBasePoint
                ? "Авто — узлы кратны шагу"
                : "X " + Current.BaseX.ToString("0.###", Ru) + "; Y " + Current.BaseY.ToString("0.###", Ru))
            : "";

        /// <summary>
        /// Shows the axis reference's name, or a not-selected caption when no axis is set.
        /// </summary>
        public string AxisText => HasCurrent && Current.Axis != null ? Current.Axis.Name : "Не выбрана";

        /// <summary>
        /// Picks the Russian plural form from the last one and two digits. For n=21: m=1 and mm=21,
        /// giving the singular. For n=22: m=2 and mm=22, giving the 2–4 form. For n=12: m=2 but
        /// mm=12 fails the range test, giving the many form. Zero gets its own none-selected
        /// caption.
        /// </summary>
        static string ContourPhrase(int n)
        {
            if (n == 0) return "Не выбраны";
            int m = n % 10, mm = n % 100;
            string w = m == 1 && mm != 11 ? "контур"
                     : m >= 2 && m <= 4 && (mm < 12 || mm > 14) ? "контура"
                     : "контуров";
            return $"{n} {w}";
        }

        // --- Результат -------------------------------------------------------

        public bool HasResult => HasCurrent && Current.LastResult != null;

        /// <summary>
        /// Starts empty. RefreshLinetypes replaces it only when the values differ, so the combo box
        /// keeps its items otherwise.
        /// </summary>
        IReadOnlyList<Choice> _linetypes = new List<Choice>();
        public IReadOnlyList<Choice> LinetypeChoices => _linetypes;

        /// <summary>
        /// Asks the drawing for linetype choices that include the current zero linetype. If that
        /// throws, a single choice is built from the current linetype, or from the DrawContext
        /// default when nothing is selected.
        /// </summary>
        void RefreshLinetypes()
        {
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            List<Choice> found;
            try { found = Linetypes.Choices(doc?.Database, Current?.ZeroLinetype); }
            catch (Exception)
            {
                found = new List<Choice> { new Choice(Current?.ZeroLinetype ?? DrawContext.ZeroLinetype, Current?.ZeroLinetype ?? DrawContext.ZeroLinetype) };
            }
            // Compares the count first, then each value by position with ordinal comparison; only
            // a real difference raises LinetypeChoices. SelectedLinetype is raised in every case,
            // because Current may have changed.
            if (found.Count != _linetypes.Count ||
                found.Where((c, i) => !string.Equals((string)c.Value, (string)_linetypes[i].Value, StringComparison.Ordinal)).Any())
            {
                _linetypes = found;
                OnPropertyChanged(nameof(LinetypeChoices));
            }
            OnPropertyChanged(nameof(SelectedLinetype));
        }

        /// <summary>Выбранный тип линии нулевой рабочей.</summary>
        public Choice SelectedLinetype
        {
            // Matches case-insensitively, unlike the ordinal check in RefreshLinetypes; returns
            // null when the stored linetype is not among the choices.
            get => Current == null ? null
                : _linetypes.FirstOrDefault(c => string.Equals((string)c.Value, Current.ZeroLinetype, StringComparison.OrdinalIgnoreCase));
            set
            {
                // A null selection, which a combo box can send while its items are replaced, is
                // ignored so the stored linetype is not cleared.
                if (value == null || Current == null) return;
                Current.ZeroLinetype = (string)value.Value;
                OnPropertyChanged(nameof(SelectedLinetype));
            }
        }

        /// <summary>
        /// Fixed weight list taken from CartogramSettings and shared by every selection.
        /// </summary>
        public IReadOnlyList<Choice> WeightChoices => CartogramSettings.WeightChoices;

        /// <summary>Была ли уже построена сетка квадратов картограммы.</summary>
        public bool HasGrid => HasCurrent && (_gridBuilt || Current.LastResult != null);
        /// <summary>
        /// HasGrid is true when the drawing reports a built grid or a result exists; NoGrid is its
        /// inverse for bindings.
        /// </summary>
        public bool NoGrid => !HasGrid;

        /// <summary>
        /// Cached answer from the drawing, updated only by RefreshGridState.
        /// </summary>
        bool _gridBuilt;

        /// <summary>
        /// Any exception during the lookup counts as no grid, and both grid properties are raised
        /// after every call.
        /// </summary>
        void RefreshGridState()
        {
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            bool built = false;
            try
            {
                if (doc != null && HasCurrent)
                    built = CartogramService.IsGridBuilt(doc.Database, Current.Id);
            }
            catch (Exception) { }
            _gridBuilt = built;
            OnPropertyChanged(nameof(HasGrid));
            OnPropertyChanged(nameof(NoGrid));
        }

        /// <summary>
        /// Volumes in cubic metres, grouped with no decimals; a dash when there is no result.
        /// </summary>
        public string FillText => Vol(Current?.LastResult?.Fill);
        public string CutText => Vol(Current?.LastResult?.Cut);
        /// <summary>
        /// Fill minus cut, with an explicit plus for positive values; negative values keep the
        /// minus from formatting. For example, fill 1200 and cut 950 give +250.
        /// </summary>
        public string BalanceText
        {
            get
            {
                var r = Current?.LastResult;
                if (r == null) return "–";
                double b = r.Fill - r.Cut;
                return (b > 0 ? "+" : "") + Vol(b);
            }
        }
        /// <summary>
        /// Differences under half a cubic metre count as balanced, matching values that round to
        /// zero in N0 format; positive and negative differences choose the other two captions.
        /// </summary>
        public string BalanceCaption
        {
            get
            {
                var r = Current?.LastResult;
                if (r == null) return "Баланс";
                double b = r.Fill - r.Cut;
                return Math.Abs(b) < 0.5 ? "Баланс — сведён" : b > 0 ? "Баланс — недостаток" : "Баланс — избыток";
            }
        }
        /// <summary>
        /// Area is rounded to whole square metres with group separators.
        /// </summary>
        public string AreaText => Current?.LastResult != null
            ? Current.LastResult.Area.ToString("N0", Ru) + " м²" : "–";
        /// <summary>
        /// Names the volume method and, when the result carries a control deviation, appends it as
        /// a percentage with one decimal.
        /// </summary>
        public string MethodText
        {
            get
            {
                var r = Current?.LastResult;
                if (r == null) return "";
                string m = r.Method == Obbeto.Core.Calculation.VolumeMethod.Squares
                    ? "Метод квадратов" : "Точный метод (TIN)";
                if (r.DeviationPercent.HasValue)
                    m += " · расхождение с контролем " + r.DeviationPercent.Value.ToString("0.0", Ru) + " %";
                return m;
            }
        }
        /// <summary>
        /// Cell count, computation seconds with one decimal, and the build timestamp in
        /// day-month-year order.
        /// </summary>
        public string InfoText
        {
            get
            {
                var r = Current?.LastResult;
                if (r == null) return "";
                return $"{r.Cells} ячеек · {r.Seconds.ToString("0.0", Ru)} с · {r.BuiltAt.ToString("dd.MM.yyyy HH:mm", Ru)}";
            }
        }

        /// <summary>
        /// Shared by FillText, CutText and BalanceText, so all volumes format the same way.
        /// </summary>
        static string Vol(double? v) => v.HasValue ? v.Value.ToString("N0", Ru) + " м³" : "–";

        // --- Команды ---------------------------------------------------------

        public ICommand NewCommand { get; }
        /// <summary>
        /// Drawing commands are created once in the constructor. Their predicates are re-evaluated
        /// whenever CommandManager requeries, which IsBusy, LicenseBusy, RefreshLicense and
        /// RefreshAll all trigger.
        /// </summary>
        public ICommand DeleteCartogramCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand PickExistingCommand { get; }
        public ICommand PickProposedCommand { get; }
        public ICommand SwapSurfacesCommand { get; }
        public ICommand PickOuterCommand { get; }
        public ICommand ClearOuterCommand { get; }
        public ICommand PickHolesCommand { get; }
        public ICommand ClearHolesCommand { get; }
        public ICommand PickBaseCommand { get; }
        public ICommand PickAngleCommand { get; }
        public ICommand PickAxisCommand { get; }
        public ICommand FullAxisCommand { get; }
        public ICommand BuildCommand { get; }
        public ICommand EraseCommand { get; }
        public ICommand InsertStatementCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand BuildGridCommand { get; }
        public ICommand MergeCommand { get; }
        public ICommand SplitCommand { get; }
        public ICommand MergeSmallCommand { get; }
        public ICommand UndoMergeCommand { get; }
        public ICommand ClearCartogramCommand { get; }

        /// <summary>
        /// Gives each command its enabling rule, then sets up licensing. Commands that build,
        /// erase, edit the grid, export or delete also need a usable license; surface, contour,
        /// base, angle and axis picks do not.
        /// </summary>
        public MainViewModel()
        {
            NewCommand = new RelayCommand(NewCartogram, () => HasDocument && !IsBusy);
            DeleteCartogramCommand = new RelayCommand(DeleteCartogram, () => HasCurrent && !IsBusy && LicenseOk);
            RefreshCommand = new RelayCommand(Reload, () => !IsBusy);
            PickExistingCommand = new RelayCommand(() => PickSurface(true), () => HasCurrent && !IsBusy);
            PickProposedCommand = new RelayCommand(() => PickSurface(false), () => HasCurrent && !IsBusy);
            SwapSurfacesCommand = new RelayCommand(SwapSurfaces, () => HasCurrent);
            PickOuterCommand = new RelayCommand(() => PickContours(false), () => HasCurrent && !IsBusy);
            // The contour row passes itself as the parameter; only EntityRef parameters enable the
            // command.
            RemoveContourCommand = new RelayCommand(p => RemoveContour(p as EntityRef), p => p is EntityRef && !IsBusy);
            ClearOuterCommand = new RelayCommand(() => ClearContours(false), () => HasCurrent && Current.OuterBoundaries.Count > 0);
            PickHolesCommand = new RelayCommand(() => PickContours(true), () => HasCurrent && !IsBusy);
            ClearHolesCommand = new RelayCommand(() => ClearContours(true), () => HasCurrent && Current.Holes.Count > 0);
            PickBaseCommand = new RelayCommand(PickBasePoint, () => HasCurrent && !IsBusy);
            PickAngleCommand = new RelayCommand(PickAngle, () => HasCurrent && !IsBusy);
            PickAxisCommand = new RelayCommand(PickAxis, () => HasCurrent && !IsBusy);
            // Resets both ends of the station range to unset.
            FullAxisCommand = new RelayCommand(() => { Current.StationStart = null; Current.StationEnd = null; },
                                               () => HasCurrent);
            BuildCommand = new RelayCommand(Build, () => HasCurrent && !IsBusy && LicenseOk);
            EraseCommand = new RelayCommand(EraseGraphics, () => HasCurrent && Current.LastResult != null && !IsBusy && LicenseOk);
            InsertStatementCommand = new RelayCommand(InsertStatement, () => HasCurrent && Current.LastResult != null && !IsBusy && LicenseOk);
            ExportExcelCommand = new RelayCommand(ExportExcel, () => HasCurrent && Current.LastResult != null && !IsBusy && LicenseOk);
            BuildGridCommand = new RelayCommand(BuildGrid, () => HasCurrent && !IsBusy && LicenseOk);
            // All four grid edits go through EditGrid with a service function that takes the
            // document and settings and returns the status message; each needs an existing grid.
            MergeCommand = new RelayCommand(() => EditGrid("Укажите квадраты на чертеже...", MergeService.Merge),
                                            () => HasGrid && !IsBusy && LicenseOk);
            SplitCommand = new RelayCommand(() => EditGrid("Укажите объединённый квадрат...", MergeService.Split),
                                            () => HasGrid && !IsBusy && LicenseOk);
            MergeSmallCommand = new RelayCommand(() => EditGrid("Поиск мелких кусочков...", MergeService.MergeSmall),
                                                 () => HasGrid && !IsBusy && LicenseOk);
            // Undo also needs MergeService to report an undoable step for the current id, which is
            // null when nothing is selected.
            UndoMergeCommand = new RelayCommand(() => EditGrid("Отмена изменения...", MergeService.Undo),
                                                () => HasGrid && !IsBusy && LicenseOk
                                                      && MergeService.CanUndo(Current?.Id));
            ClearCartogramCommand = new RelayCommand(ClearCartogram, () => HasResult && !IsBusy && LicenseOk);
            PickColorCommand = new RelayCommand(p => PickColor(p as IColorSetting), p => p is IColorSetting && !IsBusy);
            // Runs last, after the drawing commands exist.
            InitLicense();
        }

        /// <summary>Перечитывает чертёж: открытие, создание или переключение документа.</summary>
        public void Reload()
        {
            // The lists are cleared first, so without a drawing both stay empty and Current
            // becomes null.
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            Surfaces.Clear();
            Cartograms.Clear();

            if (doc == null)
            {
                DocumentName = "Нет открытого чертежа";
                Current = null;
                return;
            }

            DocumentName = System.IO.Path.GetFileName(doc.Name);
            // Remembers the selected id so the same cartogram stays selected after a refresh, if
            // it still exists.
            string keep = _current?.Id;
            bool readFailed = false;
            try
            {
                // A failure partway through leaves in the lists whatever was read before the
                // exception.
                foreach (var s in CivilData.ListTinSurfaces(doc.Database)) Surfaces.Add(s);
                foreach (var c in DrawingStore.LoadAll(doc.Database)) Cartograms.Add(c);
            }
            catch (Exception ex)
            {
                SetStatus("Не удалось прочитать чертёж: " + ex.Message, true);
                readFailed = true;
            }

            // Selection order is the remembered id, then the first loaded cartogram, then a new
            // default, which is added so the combo box can show it.
            Current = Cartograms.FirstOrDefault(c => c.Id == keep) ?? Cartograms.FirstOrDefault()
                      ?? CreateDefault();
            if (!Cartograms.Contains(Current)) Cartograms.Add(Current);
            // A read error stays in the status line.
            if (!readFailed)
                SetStatus(Surfaces.Count == 0 ? "В чертеже нет TIN-поверхностей" : "Готово",
                          Surfaces.Count == 0);
        }

        /// <summary>
        /// Uses the lowest free number in the name: with 1 and 2 taken it picks 3, and with 1 and 3
        /// taken it picks 2. Surfaces are chosen by keyword guess, with the proposed guess
        /// excluding the existing one. If a guess fails, the first surface is used, or the first
        /// one different from the existing surface.
        /// </summary>
        CartogramSettings CreateDefault()
        {
            int n = 1;
            while (Cartograms.Any(c => c.Name == "Картограмма " + n)) n++;
            var s = new CartogramSettings { Name = "Картограмма " + n };
            s.ExistingSurface = Guess(new[] { "сущ", "черн", "факт", "eg", "exist", "рельеф", "топо" });
            s.ProposedSurface = Guess(new[] { "проект", "красн", "план", "fg", "design", "final" }, s.ExistingSurface);
            if (s.ExistingSurface == null && Surfaces.Count > 0) s.ExistingSurface = Surfaces[0];
            if (s.ProposedSurface == null)
                s.ProposedSurface = Surfaces.FirstOrDefault(x => !x.Equals(s.ExistingSurface));
            return s;
        }

        /// <summary>
        /// Returns the first surface other than except whose name contains any key, ignoring case,
        /// or null. List order decides between several matches; with except null, no surface is
        /// excluded.
        /// </summary>
        EntityRef Guess(string[] keys, EntityRef except = null)
        {
            return Surfaces.FirstOrDefault(x => !x.Equals(except)
                && keys.Any(k => x.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Re-raises every property derived from Current, then reloads grid state, linetypes,
        /// warnings and statement rows, and finally requeries the commands.
        /// </summary>
        void RefreshAll()
        {
            foreach (var p in new[] { nameof(LayerExample), nameof(OuterText), nameof(HolesText),
                                      nameof(OuterItems), nameof(HolesItems), nameof(HasOuterItems), nameof(HasHolesItems),
                                      nameof(BaseText), nameof(AxisText), nameof(HasResult),
                                      nameof(FillText), nameof(CutText), nameof(BalanceText),
                                      nameof(BalanceCaption), nameof(AreaText), nameof(MethodText), nameof(InfoText) })
                OnPropertyChanged(p);
            RefreshGridState();
            RefreshLinetypes();
            // Warnings are replaced rather than merged, so stale ones disappear when the result is
            // gone.
            Warnings.Clear();
            if (Current?.LastResult?.Warnings != null)
                foreach (var w in Current.LastResult.Warnings) Warnings.Add(w);
            RefreshStatement();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Routes only the settings changes that feed dialog text; other property names are
        /// ignored.
        /// </summary>
        void OnCurrentChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(CartogramSettings.AutoBasePoint):
                case nameof(CartogramSettings.BaseX):
                case nameof(CartogramSettings.BaseY):
                    OnPropertyChanged(nameof(BaseText)); break;
                case nameof(CartogramSettings.Axis):
                    OnPropertyChanged(nameof(AxisText)); break;
                case nameof(CartogramSettings.LayerPrefix):
                    OnPropertyChanged(nameof(LayerExample)); break;
                // Topsoil thickness enters the statement input, so the rows are rebuilt.
                case nameof(CartogramSettings.TopsoilThickness):
                    RefreshStatement(); break;
            }
        }

        /// <summary>
        /// Any change on the statement object rebuilds all the rows.
        /// </summary>
        void OnStatementChanged(object sender, PropertyChangedEventArgs e) => RefreshStatement();

        /// <summary>
        /// Builds rows from the statement input derived from the current settings and formats
        /// values as whole numbers grouped with spaces. Rows above level zero are sub-rows and get
        /// a closing parenthesis after their number. Rows flagged InParentheses wrap their values
        /// in parentheses, and missing values show a dash.
        /// </summary>
        void RefreshStatement()
        {
            StatementRows.Clear();
            if (Current == null) return;
            var fmt = new NumberFormat { Decimals = 0, GroupSeparator = " " };
            foreach (StatementRow r in EarthworkStatement.Build(CartogramService.StatementInput(Current)))
            {
                // Captures the current row, so the parentheses flag applies per row.
                string V(double? v)
                {
                    if (v == null) return "–";
                    return r.InParentheses ? "(" + fmt.Format(v.Value, false) + ")"
                                           : fmt.Format(v.Value, false);
                }
                StatementRows.Add(new StatementRowView
                {
                    Number = r.Level > 0 ? r.Number + ")" : r.Number,
                    Title = r.Title,
                    Fill = V(r.Fill), Cut = V(r.Cut),
                    IsSub = r.Level > 0, IsTotal = r.IsTotal
                });
            }
        }

        /// <summary>
        /// Each call also sets the error flag, so a later plain message clears the error styling.
        /// </summary>
        void SetStatus(string text, bool error = false)
        {
            Status = text;
            StatusIsError = error;
        }

        /// <summary>Запускает операцию с чертежом через командный контекст. На время работы
        /// команды диалога недоступны.</summary>
        void Run(string busy, Action<Document> action)
        {
            // Without an active drawing this does nothing, and busy stays off.
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            IsBusy = true;
            SetStatus(busy);
            // The action runs in the document's command context, where editor prompts and database
            // changes are allowed from the dialog. A UserException shows its message as an error
            // and a cancellation shows a plain status. Any other exception also prints full
            // details to the command line. Busy is cleared in every case.
            AcAp.DocumentManager.ExecuteInCommandContextAsync(_ =>
            {
                try
                {
                    // Focus moves to the drawing before the action, so the user can answer its
                    // prompts there.
                    FocusDrawing();
                    action(doc);
                }
                catch (UserException ex) { SetStatus(ex.Message, true); }
                catch (OperationCanceledException) { SetStatus("Отменено"); }
                catch (Exception ex)
                {
                    SetStatus("Ошибка: " + ex.Message, true);
                    doc.Editor.WriteMessage("\nКартограмма — ошибка:\n" + ex);
                }
                finally { IsBusy = false; }
                // The delegate finishes synchronously, so it returns an already completed task.
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
        }

        static void FocusDrawing()
        {
            // Any failure to move focus is swallowed so the action still runs.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { /* нет вида */ }
        }

        /// <summary>
        /// Saves the settings into the drawing through CartogramService.
        /// </summary>
        static void Persist(Document doc, CartogramSettings s) => CartogramService.Save(doc, s);

        // --- Действия --------------------------------------------------------

        void NewCartogram()
        {
            // Adds the settings to the list and selects them without writing anything to the
            // drawing.
            var c = CreateDefault();
            Cartograms.Add(c);
            Current = c;
            SetStatus("Новая картограмма — задайте параметры и нажмите «Построить»");
        }

        void DeleteCartogram()
        {
            // Captures the selection before the confirmation and the deferred action, so a later
            // selection change does not redirect the deletion.
            var s = Current;
            if (System.Windows.MessageBox.Show(
                    "Удалить картограмму «" + s.Name + "» вместе с её графикой?", "Картограмма",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                != System.Windows.MessageBoxResult.Yes) return;

            Run("Удаление...", doc =>
            {
                // Passing true removes the cartogram together with its graphics; EraseGraphics
                // passes false and keeps the parameters.
                CartogramService.Delete(doc, s, true);
                Cartograms.Remove(s);
                // Falls back to the first remaining cartogram or a fresh default, so something
                // stays selected.
                Current = Cartograms.FirstOrDefault() ?? CreateDefault();
                if (!Cartograms.Contains(Current)) Cartograms.Add(Current);
                SetStatus("Картограмма удалена");
            });
        }

        void EraseGraphics()
        {
            // Captured before Run, so the erase applies to the cartogram selected when the command
            // was issued.
            var s = Current;
            Run("Очистка...", doc =>
            {
                CartogramService.Delete(doc, s, false);
                RefreshAll();
                SetStatus("Графика картограммы удалена, параметры сохранены");
            });
        }

        void PickSurface(bool existing)
        {
            // The selection is captured so the pick lands on the cartogram that was selected when
            // the command started.
            var s = Current;
            Run("Выберите поверхность на чертеже...", doc =>
            {
                var opts = new PromptEntityOptions(existing
                    ? "\nВыберите существующую (чёрную) поверхность: "
                    : "\nВыберите проектную (красную) поверхность: ");
                opts.SetRejectMessage("\nНужна TIN-поверхность.");
                // The false flag also allows classes derived from TinSurface.
                opts.AddAllowedClass(typeof(TinSurface), false);
                var res = doc.Editor.GetEntity(opts);
                // Any non-OK prompt result becomes a cancellation, which Run turns into a plain
                // status.
                if (res.Status != PromptStatus.OK) throw new OperationCanceledException();

                // The transaction only reads the entity to build the reference.
                using (var otr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var r = CivilData.MakeRef(otr, res.ObjectId);
                    if (!Surfaces.Contains(r)) Surfaces.Add(r);
                    // Takes the listed instance equal to the pick, so the settings and the surface
                    // list share one object.
                    var hit = Surfaces.First(x => x.Equals(r));
                    if (existing) s.ExistingSurface = hit; else s.ProposedSurface = hit;
                    otr.Commit();
                }
                SetStatus("Поверхность выбрана");
            });
        }

        /// <summary>
        /// Swaps the two references directly; the settings raise their own notifications.
        /// </summary>
        void SwapSurfaces()
        {
            var a = Current.ExistingSurface;
            Current.ExistingSurface = Current.ProposedSurface;
            Current.ProposedSurface = a;
        }

        void PickContours(bool holes)
        {
            var s = Current;
            Run("Выберите замкнутые контуры...", doc =>
            {
                // Limits the selection by DXF names to curve types that can form closed contours,
                // so the later Curve cast holds.
                var filter = new SelectionFilter(new[] {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,CIRCLE,ELLIPSE,SPLINE") });
                var opts = new PromptSelectionOptions
                {
                    MessageForAdding = holes
                        ? "\nВыберите внутренние контуры-исключения: "
                        : "\nВыберите внешние границы картограммы: "
                };
                var psr = doc.Editor.GetSelection(opts, filter);
                if (psr.Status != PromptStatus.OK) throw new OperationCanceledException();

                var target = holes ? s.Holes : s.OuterBoundaries;
                int added = 0, skippedOpen = 0;
                using (var otr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var id in psr.Value.GetObjectIds())
                    {
                        var cur = (Curve)otr.GetObject(id, OpenMode.ForRead);
                        // A curve counts as closed if it is flagged closed or its ends lie within
                        // 1e-6 drawing units of each other; open curves are counted and skipped.
                        if (!cur.Closed && cur.StartPoint.DistanceTo(cur.EndPoint) > 1e-6)
                        { skippedOpen++; continue; }
                        var r = CivilData.MakeRef(otr, id);
                        // A contour already in the list is not duplicated.
                        var existing = target.FirstOrDefault(x => x.Equals(r));
                        if (existing != null)
                        {
                            // Контур был отключён — выбор снова включает его.
                            existing.Enabled = true;
                        }
                        else { target.Add(r); added++; }
                    }
                    otr.Commit();
                }
                // Adding at least one new outer boundary switches to polyline mode; re-enabled
                // contours alone do not.
                if (!holes && added > 0) s.Boundary = BoundaryMode.Polylines;
                RaiseContours();
                // The status is shown as an error when any open curve was skipped.
                SetStatus($"Добавлено контуров: {added}" +
                          (skippedOpen > 0 ? $", пропущено незамкнутых: {skippedOpen}" : ""),
                          skippedOpen > 0);
            });
        }

        /// <summary>
        /// Empties one list. Clearing the outer list resets the boundary mode to surface overlap,
        /// mirroring RemoveContour.
        /// </summary>
        void ClearContours(bool holes)
        {
            (holes ? Current.Holes : Current.OuterBoundaries).Clear();
            RaiseContours();
            if (!holes) Current.Boundary = BoundaryMode.SurfaceOverlap;
            OnPropertyChanged(holes ? nameof(HolesText) : nameof(OuterText));
        }

        void PickBasePoint()
        {
            var s = Current;
            Run("Укажите базовую точку сетки...", doc =>
            {
                var res = doc.Editor.GetPoint("\nБазовая точка сетки (вершина квадрата): ");
                if (res.Status != PromptStatus.OK) throw new OperationCanceledException();
                // The picked point is converted from the user coordinate system to world
                // coordinates, then rounded to three decimals, and auto base is switched off.
                Point3d p = res.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                s.BaseX = Math.Round(p.X, 3);
                s.BaseY = Math.Round(p.Y, 3);
                s.AutoBasePoint = false;
                SetStatus("Базовая точка задана");
            });
        }

        void PickAngle()
        {
            var s = Current;
            Run("Укажите направление сетки...", doc =>
            {
                var ed = doc.Editor;
                var p1 = ed.GetPoint("\nПервая точка направления оси X сетки: ");
                if (p1.Status != PromptStatus.OK) throw new OperationCanceledException();
                // The second prompt rubber-bands from the first point.
                var p2 = ed.GetPoint(new PromptPointOptions("\nВторая точка: ") { UseBasePoint = true, BasePoint = p1.Value });
                if (p2.Status != PromptStatus.OK) throw new OperationCanceledException();

                var ucs = ed.CurrentUserCoordinateSystem;
                Point3d a = p1.Value.TransformBy(ucs), b = p2.Value.TransformBy(ucs);
                // Angle of the line from the first point to the second in world XY, in degrees,
                // within (−180, 180]; points (0,0) and (0,10) give 90. It is rounded to four
                // decimals and switches rotation to custom.
                double angle = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;
                s.AngleDeg = Math.Round(angle, 4);
                s.Rotation = RotationMode.Custom;
                SetStatus("Угол поворота задан");
            });
        }

        void PickAxis()
        {
            var s = Current;
            Run("Выберите ось на чертеже...", doc =>
            {
                var opts = new PromptEntityOptions("\nВыберите трассу или полилинию оси: ");
                opts.SetRejectMessage("\nНужна трасса Civil 3D, полилиния, отрезок, дуга или сплайн.");
                // Alignments may be of derived classes; the curve types below require an exact
                // match.
                opts.AddAllowedClass(typeof(Alignment), false);
                opts.AddAllowedClass(typeof(Polyline), true);
                opts.AddAllowedClass(typeof(Polyline2d), true);
                opts.AddAllowedClass(typeof(Polyline3d), true);
                opts.AddAllowedClass(typeof(Line), true);
                opts.AddAllowedClass(typeof(Arc), true);
                opts.AddAllowedClass(typeof(Spline), true);
                var res = doc.Editor.GetEntity(opts);
                if (res.Status != PromptStatus.OK) throw new OperationCanceledException();

                using (var otr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    s.Axis = CivilData.MakeRef(otr, res.ObjectId);
                    otr.Commit();
                }
                // A new axis resets the station range to unset on both ends.
                s.StationStart = null;
                s.StationEnd = null;
                SetStatus("Ось выбрана");
            });
        }

        void Build()
        {
            var s = Current;
            Run("Построение картограммы...", doc =>
            {
                // Afterwards the status reads s.LastResult for the warnings count.
                CartogramService.Build(doc, s);
                // Settings built for the first time are added to the list.
                if (!Cartograms.Contains(s)) Cartograms.Add(s);
                RefreshAll();

                var r = s.LastResult;
                SetStatus(r.Warnings.Count > 0
                    ? $"Построено с предупреждениями: {r.Warnings.Count}"
                    : "Картограмма построена",
                    r.Warnings.Count > 0);
            });
        }

        void BuildGrid()
        {
            var s = Current;
            Run("Построение сетки квадратов...", doc =>
            {
                // BuildGrid and ClearCartogram both call BuildGridOnly and differ only in the flag
                // they pass.
                var summary = Services.CartogramService.BuildGridOnly(doc, s, true);
                if (!Cartograms.Contains(s)) Cartograms.Add(s);
                RefreshAll();
                string msg = $"Сетка построена: квадратов {summary.Pieces}";
                // With auto-merge on and small pieces present, the merge message replaces the grid
                // message and the view refreshes again; the warnings count still comes from the
                // grid summary.
                if (s.AutoMergeSmall && summary.Small > 0)
                {
                    msg = Services.MergeService.MergeSmall(doc, s);
                    RefreshAll();
                }
                SetStatus(summary.Warnings.Count > 0
                    ? msg + $" · предупреждений: {summary.Warnings.Count}"
                    : msg, summary.Warnings.Count > 0);
            });
        }

        /// <summary>
        /// Runs a grid edit for the captured settings and shows the message that the edit returns.
        /// </summary>
        void EditGrid(string busy, Func<Document, CartogramSettings, string> edit)
        {
            var s = Current;
            Run(busy, doc =>
            {
                string msg = edit(doc, s);
                RefreshAll();
                SetStatus(msg);
            });
        }

        /// <summary>
        /// Passes false to BuildGridOnly, after which the status says only the square grid is left.
        /// </summary>
        void ClearCartogram()
        {
            var s = Current;
            Run("Очистка картограммы...", doc =>
            {
                Services.CartogramService.BuildGridOnly(doc, s, false);
                RefreshAll();
                SetStatus("Картограмма очищена — осталась сетка квадратов");
            });
        }

        void InsertStatement()
        {
            var s = Current;
            Run("Укажите точку вставки ведомости...", doc =>
            {
                // The settings are saved before prompting, so they are stored even if the user
                // cancels the insertion point.
                Persist(doc, s);
                var res = doc.Editor.GetPoint("\nТочка вставки ведомости (левый верхний угол): ");
                if (res.Status != PromptStatus.OK) throw new OperationCanceledException();
                // Converted from the user coordinate system to world coordinates before the table
                // is inserted.
                Point3d p = res.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                CartogramService.InsertStatementTable(doc, s, p);
                SetStatus("Ведомость вставлена");
            });
        }

        /// <summary>
        /// Runs directly rather than through Run: no command context and no busy state; failures
        /// show as an error status.
        /// </summary>
        void ExportExcel()
        {
            var s = Current;
            var dlg = new SaveFileDialog
            {
                Title = "Экспорт ведомости в Excel",
                Filter = "Книга Excel (*.xlsx)|*.xlsx",
                FileName = MakeFileName(s.Name) + ".xlsx"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                CartogramService.ExportExcel(s, dlg.FileName);
                SetStatus("Сохранено: " + System.IO.Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex) { SetStatus("Не удалось сохранить: " + ex.Message, true); }
        }

        /// <summary>
        /// Replaces every invalid file-name character with an underscore, so "A:B" becomes "A_B"; a
        /// blank result falls back to the default name.
        /// </summary>
        static string MakeFileName(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "Картограмма" : name;
        }

        /// <summary>
        /// Russian formatting, with a comma as the decimal separator and a space-style group
        /// separator for N0.
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    }
}
