/*
 * Wraps one plugin's LicenseManager for the user interface. ProductLicense answers whether
 * commands that change drawings may run and forwards activation calls. LicensePanel exposes that
 * state to a WPF palette through bindable properties and commands. Status is cached for a minute
 * and replaced right after an activation, trial start or import, which also raises Changed. The
 * panel listens to Changed and to a one-minute timer and re-raises PropertyChanged for every
 * derived property, so bindings re-query Check instead of holding copies. Long operations go
 * through Run, which sets a busy flag, turns exceptions into LicenseError and refreshes the
 * bindings at the end.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Лицензия одного плагина PrilaRel: проверка на входе в команду, активация, пробный период.
    /// </summary>
    internal sealed class ProductLicense
    {
        private readonly Lazy<LicenseManager> _manager;
        private readonly string _paletteHint;
        private LicenseStatus _cached;
        private DateTime _cachedAt;

        /// <param name="paletteHint">Где у плагина ввод ключа — подставляется в сообщения об отказе</param>
        public ProductLicense(string product, string version, string paletteHint)
        {
            Product = product;
            _paletteHint = paletteHint;
            // Менеджер создаётся лениво, при первом обращении.
            _manager = new Lazy<LicenseManager>(() => PrilaRelLicensing.CreateManager(product, version));
        }

        public string Product { get; }

        /// <summary>Менеджер лицензии; создаётся при первом обращении.</summary>
        public LicenseManager Manager => _manager.Value;

        /// <summary>Поменялся статус — окно плагина обновляет текст и кнопки.</summary>
        public event EventHandler Changed;

        // Обход проверки для сборки разработчика; в поставляемой сборке выключен.
        private static bool Bypass => false;

        /// <summary>
        /// Статус лицензии. Кэшируется на минуту, чтобы не читать файлы при каждом обращении.
        /// </summary>
        public LicenseStatus Check()
        {
            if (Bypass)
            {
                return new LicenseStatus { State = LicenseState.Licensed, Message = "Сборка для разработки" };
            }
            var now = DateTime.UtcNow;
            // A status read at time t is reused until t plus one minute, and only the next call
            // after that rereads the files. A trial that ends inside that minute can therefore
            // show as running for up to a minute longer.
            if (_cached == null || now - _cachedAt > TimeSpan.FromMinutes(1))
            {
                try
                {
                    _cached = Manager.GetStatus();
                }
                catch (Exception e)
                {
                    // Any failure, including a LicenseException from writing the clock mark,
                    // becomes a cached Invalid status. Callers of Check never see an exception,
                    // and the failed read is not retried for a minute.
                    _cached = new LicenseStatus { State = LicenseState.Invalid, Message = "Ошибка проверки лицензии: " + e.Message };
                }
                _cachedAt = now;
            }
            return _cached;
        }

        /// <summary>Разрешено ли создавать и изменять чертежи.</summary>
        public bool CanUse => Check().CanUse;

        /// <summary>Текст отказа для журнала команд и сообщения пользователю.</summary>
        public string DenyReason()
        {
            var st = Check();
            switch (st.State)
            {
                case LicenseState.NotActivated:
                    return "Плагин не активирован. Начните пробный период или введите ключ " + _paletteHint + ".";
                case LicenseState.TrialExpired:
                    return "Пробный период закончился. Созданные чертежи остаются, но "
                        + "создавать и изменять их можно только с лицензией. Введите ключ " + _paletteHint + ".";
                default:
                    // Other states reuse the status message, which has no final period, so one is
                    // added.
                    return st.Message + ". Введите ключ " + _paletteHint + ".";
            }
        }

        /// <summary>Вызывается на входе в команды, меняющие чертёж: без права — LicenseException.</summary>
        public void Ensure()
        {
            // This goes through the cached Check, so guarding each command costs no file access
            // within the minute.
            if (!CanUse)
            {
                throw new LicenseException(DenyReason());
            }
        }

        /// <summary>Запуск пробного периода без ввода ключа.</summary>
        public async System.Threading.Tasks.Task<LicenseStatus> StartTrialAsync()
        {
            // There is no ConfigureAwait here, so when called on the UI thread, Update and the
            // Changed handlers run back on that thread. If the manager throws, the cache is left
            // as it was.
            var st = await Manager.StartTrialAsync();
            return Update(st);
        }

        public async System.Threading.Tasks.Task<LicenseStatus> ActivateAsync(string key)
        {
            var st = await Manager.ActivateAsync(key);
            return Update(st);
        }

        public LicenseStatus Import(string text)
        {
            return Update(Manager.Import(text));
        }

        public string CreateOfflineRequest(string key)
        {
            return Manager.CreateOfflineRequest(key);
        }

        /// <summary>
        /// The fresh status goes into the cache without rereading the files and restarts the
        /// one-minute window, then listeners are notified.
        /// </summary>
        private LicenseStatus Update(LicenseStatus st)
        {
            _cached = st;
            _cachedAt = DateTime.UtcNow;
            Changed?.Invoke(this, EventArgs.Empty);
            return st;
        }
    }

    /// <summary>
    /// Блок лицензии для палитр: ключ, запуск пробного периода, сообщения, сохранение запроса активации —
    /// общий для палитр плагинов.
    /// </summary>
    internal sealed class LicensePanel : INotifyPropertyChanged
    {
        private readonly ProductLicense _license;
        private readonly string _productTitle;
        private readonly Action<string> _status;
        private string _key = "";
        private string _error;
        private bool _busy;
        private bool _entryOpen;
        private readonly DispatcherTimer _timer;

        // Подсказка для истёкшего пробного периода; null — текст по умолчанию.
        private readonly string _expiredHint;

        public LicensePanel(ProductLicense license, string productTitle, Action<string> status, string expiredHint = null)
        {
            _license = license;
            _expiredHint = expiredHint;
            _productTitle = productTitle;
            // A null callback becomes a no-op, so the commands can call it unconditionally.
            _status = status ?? (_ => { });

            StartTrialCommand = new Cmd(async () =>
            {
                await Run(async () =>
                {
                    await _license.StartTrialAsync();
                    _status("Пробный период начат — все возможности доступны 3 дня");
                });
            }, () => !LicenseBusy && CanStartTrial);

            ActivateCommand = new Cmd(async () =>
            {
                await Run(async () =>
                {
                    var st = await _license.ActivateAsync(LicenseKey);
                    // No notification is raised here; the Refresh in Run's finally block updates
                    // LicenseEntryVisible.
                    _entryOpen = false; // поле ключа сворачивается
                    LicenseKey = "";
                    _status(st.Message);
                });
            }, () => !LicenseBusy && !string.IsNullOrWhiteSpace(LicenseKey));

            OfflineRequestCommand = new Cmd(SaveRequest, () => !LicenseBusy && !string.IsNullOrWhiteSpace(LicenseKey));
            ImportLicenseCommand = new Cmd(ImportFile, () => !LicenseBusy);
            // Only LicenseEntryVisible depends on the toggle, so only that property is raised.
            ToggleLicenseEntryCommand = new Cmd(() => { _entryOpen = !_entryOpen; Raise(nameof(LicenseEntryVisible)); }, () => true);

            _license.Changed += (s, e) => Refresh();
            // Раз в минуту привязки обновляются, чтобы на открытом окне было видно истечение пробного периода.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _timer.Tick += (s, e) => Refresh();
            // The timer only raises notifications. The file read still happens at most once a
            // minute, through Check's cache.
            _timer.Start();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Each of these getters calls Check and gets the cached status, so one Refresh that reads
        /// them all costs at most one file read.
        /// </summary>
        public string LicenseText => _license.Check().Message;
        public bool LicenseOk => _license.CanUse;
        public bool LicenseIsTrial => _license.Check().State == LicenseState.Trial;

        /// <summary>Поле ввода ключа: скрыто на работающей лицензии, по требованию — кнопкой «Ввести ключ…».</summary>
        public bool LicenseEntryVisible => !LicenseOk || _entryOpen;

        /// <summary>Кнопка пробного периода доступна только до первого запуска; после истечения — только ключ.</summary>
        public bool CanStartTrial => _license.Check().State == LicenseState.NotActivated;

        /// <summary>Заголовок по состоянию: новичку — «Активируйте плагин», а не «Доступ закрыт».</summary>
        public string LicenseTitle
        {
            get
            {
                // Every state other than NotActivated and TrialExpired, Invalid included, gets the
                // last title.
                switch (_license.Check().State)
                {
                    case LicenseState.NotActivated:
                        return "Активируйте плагин";
                    case LicenseState.TrialExpired:
                        return "Пробный период закончился";
                    default:
                        return "Лицензия недействительна";
                }
            }
        }

        public string LicenseHint
        {
            get
            {
                switch (_license.Check().State)
                {
                    case LicenseState.NotActivated:
                        return "Начните бесплатный пробный период на 3 дня — все возможности без ограничений — "
                            + "или введите ключ лицензии.";
                    case LicenseState.TrialExpired:
                        return _expiredHint
                            ?? "Созданные чертежи остаются. Чтобы создавать и изменять их, введите ключ лицензии.";
                    default:
                        return _license.Check().Message + ". Введите ключ лицензии.";
                }
            }
        }

        public string LicenseKey
        {
            get { return _key; }
            // Any change to the key clears the previous error; assigning the same value raises
            // nothing.
            set { if (_key != value) { _key = value; LicenseError = null; Raise(nameof(LicenseKey)); } }
        }

        public string LicenseError
        {
            get { return _error; }
            private set { _error = value; Raise(nameof(LicenseError)); }
        }

        public bool LicenseBusy
        {
            get { return _busy; }
            // Busy gates every command except the entry toggle, so CanExecute is re-queried
            // whenever it flips.
            private set { _busy = value; Raise(nameof(LicenseBusy)); CommandManager.InvalidateRequerySuggested(); }
        }

        public ICommand StartTrialCommand { get; }
        public ICommand ActivateCommand { get; }
        public ICommand OfflineRequestCommand { get; }
        public ICommand ImportLicenseCommand { get; }
        public ICommand ToggleLicenseEntryCommand { get; }

        /// <summary>Обновить все привязки блока после смены состояния, открытия окна на вкладке и т.п.</summary>
        public void Refresh()
        {
            foreach (var p in new[] { nameof(LicenseText), nameof(LicenseOk), nameof(LicenseIsTrial), nameof(LicenseEntryVisible), nameof(CanStartTrial),
                nameof(LicenseTitle), nameof(LicenseHint) })
            {
                Raise(p);
            }
            // CanExecute depends on the license state through CanStartTrial, so commands are
            // re-queried together with the bindings.
            CommandManager.InvalidateRequerySuggested();
        }

        private async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task> action)
        {
            // Busy is set before the await so the buttons are disabled while the request is in
            // flight. The finally block clears it even on failure.
            LicenseBusy = true;
            LicenseError = null;
            try
            {
                // Cmd.Execute discards the returned task, so every exception has to be caught here
                // and reported through LicenseError.
                await action();
            }
            catch (LicenseException e)
            {
                LicenseError = e.Message;
            }
            catch (Exception e)
            {
                LicenseError = "Ошибка: " + e.Message;
            }
            finally
            {
                LicenseBusy = false;
                Refresh();
            }
        }

        /// <summary>Сохранить запрос активации для компьютера без интернета: файл уходит в поддержку.</summary>
        private void SaveRequest()
        {
            LicenseError = null;
            try
            {
                // The request is built before the dialog opens, so a malformed key is reported
                // without showing the save dialog.
                var req = _license.CreateOfflineRequest(LicenseKey);
                var dlg = new SaveFileDialog
                {
                    Title = "Сохранить запрос активации",
                    FileName = "Запрос активации " + _productTitle + ".req",
                    Filter = "Запрос активации (*.req)|*.req",
                };
                // ShowDialog returns a nullable bool; Cancel and closing the dialog both give
                // something other than true.
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                // Written as UTF-8 without a byte order mark, the same encoding the manager uses
                // for its files.
                File.WriteAllText(dlg.FileName, req, new System.Text.UTF8Encoding(false));
                _status("Запрос сохранён. Передайте его в поддержку PrilaRel и получите файл лицензии");
            }
            catch (LicenseException e)
            {
                LicenseError = e.Message;
            }
            catch (Exception e)
            {
                LicenseError = "Не удалось сохранить запрос: " + e.Message;
            }
        }

        /// <summary>Загрузить файл лицензии, полученный от поддержки.</summary>
        private void ImportFile()
        {
            LicenseError = null;
            var dlg = new OpenFileDialog { Title = "Файл лицензии PrilaRel", Filter = "Файл лицензии (*.lic)|*.lic|Все файлы (*.*)|*.*" };
            // Cancelling returns before Refresh and leaves the state unchanged.
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            try
            {
                var st = _license.Import(File.ReadAllText(dlg.FileName));
                _entryOpen = false; // лицензия принята — поле ключа сворачивается
                _status(st.Message);
            }
            catch (LicenseException e)
            {
                LicenseError = e.Message;
            }
            catch (Exception e)
            {
                LicenseError = "Не удалось загрузить файл: " + e.Message;
            }
            // Runs on success and on failure. Changed already refreshed the panel on success, but
            // _entryOpen changed after that, so the entry visibility is updated here.
            Refresh();
        }

        private sealed class Cmd : ICommand
        {
            private readonly Action _run;
            private readonly Func<bool> _can;

            public Cmd(Action run, Func<bool> can)
            {
                _run = run;
                _can = can;
            }

            /// <summary>
            /// The task is started and not awaited, so Execute returns at its first await. The
            /// action has to handle its own exceptions, as Run does.
            /// </summary>
            public Cmd(Func<System.Threading.Tasks.Task> run, Func<bool> can)
            {
                _run = () => run();
                _can = can;
            }

            public event EventHandler CanExecuteChanged
            {
                // Routed to CommandManager.RequerySuggested, so a single
                // InvalidateRequerySuggested call re-queries all of the panel's commands at once.
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public bool CanExecute(object parameter) => _can();

            public void Execute(object parameter) => _run();
        }
    }
}
