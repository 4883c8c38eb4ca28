/*
 * Decides from a signed license file in a per-product store folder whether the product may run on
 * this computer, and obtains such files from the server or an imported text. GetStatus reads
 * {product}.lic and verifies its signature with the public key, then Evaluate checks product,
 * machine and kind. Trials are timed against a clock mark kept in {product}.seen, so turning the
 * clock back ends a trial. StartTrialAsync and ActivateAsync post through the transport and pass
 * the returned text to Import, which verifies, evaluates and writes it. That way a license file is
 * stored only after the same checks GetStatus applies. The machine fingerprint and the current
 * time come from injected delegates.
 */
using System;
using System.IO;
using System.Text;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Статус лицензии текущего плагина на этом компьютере.</summary>
    internal sealed class LicenseManager
    {
        private readonly string _product;
        private readonly byte[] _publicKey;
        private readonly string _clientVersion;
        private readonly string _dir;
        /// <summary>
        /// Called on each evaluation and request rather than once, so whatever caching the
        /// fingerprint needs is up to the delegate.
        /// </summary>
        private readonly Func<string> _machine;
        private readonly Func<DateTime> _utcNow;
        private readonly ILicenseTransport _transport;

        public LicenseManager(string product, byte[] publicKey, string clientVersion,
            string storeDir, Func<string> machine, ILicenseTransport transport, Func<DateTime> utcNow = null)
        {
            _product = product;
            _publicKey = publicKey;
            _clientVersion = clientVersion;
            _dir = storeDir;
            _machine = machine;
            _transport = transport;
            // A caller can pass a fixed clock; without one the system UTC time is used.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>Папка хранилища: %LOCALAPPDATA%\PrilaRel\Licenses.</summary>
        public static string DefaultStoreDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "PrilaRel", "Licenses");

        /// <summary>
        /// Each product gets its own license file and clock mark, so several plugins can share one
        /// folder without overwriting each other.
        /// </summary>
        private string LicensePath => Path.Combine(_dir, _product + ".lic");
        private string ClockPath => Path.Combine(_dir, _product + ".seen");

        /// <summary>Компьютер глазами лицензий, для отображения в интерфейсе.</summary>
        public string Machine => _machine();

        /// <summary>Текущий статус по локально сохранённой лицензии.</summary>
        public LicenseStatus GetStatus()
        {
            // A missing file and an unreadable file both give null here, so an access error reads
            // as not activated rather than as a failure.
            var text = ReadFile(LicensePath);
            if (text == null)
            {
                return new LicenseStatus { State = LicenseState.NotActivated, Message = "Лицензия не активирована" };
            }
            // A null from Verify is reported as a damaged file, before any product or machine
            // check.
            var data = LicenseCodec.Verify(text, _publicKey);
            if (data == null)
            {
                return new LicenseStatus { State = LicenseState.Invalid, Message = "Файл лицензии повреждён" };
            }
            return Evaluate(data);
        }

        /// <summary>
        /// Checks run in the order product, computer, kind. A product or computer mismatch gives
        /// Invalid whatever the dates. Every kind other than Full is treated as a trial.
        /// </summary>
        private LicenseStatus Evaluate(LicenseData d)
        {
            // The comparison is ordinal and case-sensitive, so a product name that differs only in
            // letter case is Invalid.
            if (!string.Equals(d.Product, _product, StringComparison.Ordinal))
            {
                return new LicenseStatus { State = LicenseState.Invalid, Message = "Лицензия выдана для другого продукта" };
            }
            if (!MachineId.Matches(d.Machine, _machine()))
            {
                return new LicenseStatus { State = LicenseState.Invalid, Message = "Лицензия выдана для другого компьютера" };
            }
            // Full licenses return before the clock is read. They never touch the clock mark and
            // never expire here, even if ExpiresUtc is set.
            if (d.Kind == LicenseKind.Full)
            {
                return new LicenseStatus
                {
                    State = LicenseState.Licensed,
                    KeyHint = d.KeyHint,
                    Message = "Лицензия активирована" + (string.IsNullOrEmpty(d.KeyHint) ? "" : " (ключ …" + d.KeyHint + ")"),
                };
            }
            // Пробный период: без даты окончания длится 3 дня от выдачи; откат часов заканчивает его.
            var now = ClockGuardedNow();
            // An explicit ExpiresUtc wins; otherwise a trial issued at time T ends at T plus 72
            // hours.
            var ends = d.ExpiresUtc ?? d.IssuedUtc.AddDays(3);
            // A null time means the clock went back past the tolerance, which counts as expiry. At
            // exactly the end instant the trial is already over.
            if (now == null || now.Value >= ends)
            {
                return new LicenseStatus { State = LicenseState.TrialExpired, TrialEndsUtc = ends, Message = "Пробный период закончился" };
            }
            var left = ends - now.Value;
            return new LicenseStatus
            {
                State = LicenseState.Trial,
                TrialEndsUtc = ends,
                Message = TrialLeft(left),
            };
        }

        /// <summary>Человекочитаемый остаток пробного периода: «осталось N ч» / «N дн. M ч».</summary>
        public static string TrialLeft(TimeSpan left)
        {
            // Example: 2 days 5 hours 30 minutes left shows 2 days 5 hours, with minutes dropped.
            // 90 minutes falls to the next branch and shows 1 hour.
            if (left.TotalHours >= 24)
            {
                return string.Format("Пробный период: осталось {0} дн. {1} ч",
                    (int)left.TotalDays, left.Hours);
            }
            if (left.TotalMinutes >= 60)
            {
                return string.Format("Пробный период: осталось {0} ч", (int)left.TotalHours);
            }
            // Minutes are rounded up and never shown below 1, so 10 seconds left displays as 1
            // minute. Evaluate only calls this with a positive remainder.
            return string.Format("Пробный период: осталось {0} мин", Math.Max(1, (int)Math.Ceiling(left.TotalMinutes)));
        }

        /// <summary>
        /// Текущее время с защитой монотонности: если часы отстают от последней сохранённой отметки больше чем
        /// на <see cref="ClockTolerance"/>, возвращается null. Иначе отметка обновляется, а результатом
        /// становится более позднее из настенного времени и отметки.
        /// </summary>
        private DateTime? ClockGuardedNow()
        {
            var now = _utcNow();
            var seen = DateTime.MinValue;
            var text = ReadFile(ClockPath);
            // The mark is ignored, as if never stored, when the file is missing, unparsable, zero,
            // negative or above the DateTime tick range. The range check keeps the DateTime
            // constructor from throwing.
            if (text != null
                && long.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ticks)
                && ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
            {
                seen = new DateTime(ticks, DateTimeKind.Utc);
            }
            // Часы переведены назад дальше допуска.
            if (now + ClockTolerance < seen)
            {
                return null;
            }
            if (now > seen)
            {
                // The mark only moves forward, so a small backward step never lowers it. A failed
                // write throws LicenseException out of GetStatus.
                WriteFile(ClockPath, now.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return now > seen ? now : seen;
        }

        /// <summary>Допустимый откат часов назад относительно последней сохранённой отметки.</summary>
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(2);

        /// <summary>Запуск пробного периода: запрос к серверу лицензий без ключа.</summary>
        public async System.Threading.Tasks.Task<LicenseStatus> StartTrialAsync()
        {
            // The fingerprint is checked before any network call, so an unusable one fails
            // locally.
            var machine = RequireMachine();
            var resp = await _transport.PostAsync(LicenseApi.TrialPath,
                new TrialRequest { Product = _product, Machine = machine, ClientVersion = _clientVersion })
                .ConfigureAwait(false);
            return Accept(resp);
        }

        /// <summary>Активация онлайн по ключу, формат XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.</summary>
        public async System.Threading.Tasks.Task<LicenseStatus> ActivateAsync(string key)
        {
            // A null from Normalize is reported as a typing error before anything is sent.
            var normalized = LicenseKey.Normalize(key)
                ?? throw new LicenseException("Ключ введён с ошибкой. Формат: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.");
            var machine = RequireMachine();
            var resp = await _transport.PostAsync(LicenseApi.ActivatePath,
                new ActivationRequest { Product = _product, Key = normalized, Machine = machine, ClientVersion = _clientVersion })
                .ConfigureAwait(false);
            return Accept(resp);
        }

        /// <summary>Подготовка запроса активации для компьютера без интернета.</summary>
        public string CreateOfflineRequest(string key)
        {
            var normalized = LicenseKey.Normalize(key)
                ?? throw new LicenseException("Ключ введён с ошибкой. Формат: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.");
            var request = new ActivationRequest
            {
                Product = _product,
                Key = normalized,
                Machine = RequireMachine(),
                ClientVersion = _clientVersion,
            };
            // Only the request text is built here; the resulting license comes back later through
            // Import.
            return OfflineRequest.Create(request);
        }

        /// <summary>Импортировать файл лицензии и сохранить.</summary>
        public LicenseStatus Import(string licenseText)
        {
            var data = LicenseCodec.Verify(licenseText, _publicKey)
                ?? throw new LicenseException("Это не файл лицензии PrilaRel или он повреждён.");
            // Invalid stops the file before anything is written. An expired trial is still stored
            // and returned as TrialExpired.
            var status = Evaluate(data);
            if (status.State == LicenseState.Invalid)
            {
                throw new LicenseException(status.Message + ".");
            }
            // The current status is read before writing, so it describes the file that would be
            // replaced.
            var current = GetStatus();
            // Действующая лицензия не заменяется пробным файлом.
            if (data.Kind == LicenseKind.Trial && current.State == LicenseState.Licensed)
            {
                return current;
            }
            WriteFile(LicensePath, licenseText);
            return status;
        }

        /// <summary>
        /// A missing reply or Ok false becomes a LicenseException. Otherwise the license text goes
        /// through Import's checks before it is stored.
        /// </summary>
        private LicenseStatus Accept(LicenseResponse r)
        {
            if (r == null)
            {
                throw new LicenseException("Сервер лицензий не ответил.");
            }
            if (!r.Ok)
            {
                throw new LicenseException(LicenseErrors.Describe(r.Error, r.Message));
            }
            return Import(r.License);
        }

        private string RequireMachine()
        {
            var machine = _machine();
            if (!MachineId.IsUsable(machine))
            {
                throw new LicenseException(
                    "Не удалось определить оборудование компьютера для привязки лицензии. "
                    + "Обратитесь в поддержку PrilaRel.");
            }
            return machine;
        }

        private static string ReadFile(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void WriteFile(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                // The text is written to a side file and then swapped in, so an interrupted write
                // leaves the previous file in place.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // File.Replace needs the destination to exist and File.Move fails when it
                    // does, hence the two branches.
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new LicenseException("Не удалось сохранить лицензию: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The message is meant to be shown to the user as is; the panel displays it without a prefix.
    /// </summary>
    internal sealed class LicenseException : Exception
    {
        public LicenseException(string message)
            : base(message)
        {
        }
    }
}
