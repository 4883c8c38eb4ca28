/*
 * Static gateway to the PrilaRel license manager for the plugin. The manager is created on first
 * use from the product id and the three-part assembly version. Check keeps the last status for one
 * minute. Trial, activation and import results pass through Update, which caches the new status
 * and raises Changed, so the next Check returns it without asking the manager again. Refresh drops
 * the cache and also raises Changed.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using PrilaRel.Shared.Licensing;

namespace Obbeto.Civil.Licensing
{
    /// <summary>Обёртка над бэкендом PrilaRel для плагина. Кэширует статус на минуту,
    /// после активации/триала обновляет.</summary>
    internal static class LicenseService
    {
        // Идентификатор продукта.
        public const string Product = "obbeto";

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory alone uses thread-safe creation, so concurrent first
        /// callers share one manager.
        /// </summary>
        private static readonly Lazy<LicenseManager> LazyManager = new Lazy<LicenseManager>(
            () => PrilaRelLicensing.CreateManager(Product, Assembly.GetExecutingAssembly().GetName().Version.ToString(3)));
        public static LicenseManager Manager => LazyManager.Value;

        private static bool Bypass => false;

        private static LicenseStatus _cached;
        private static DateTime _cachedAt;
        public static event EventHandler Changed;

        public static LicenseStatus Check()
        {
            if (Bypass) return new LicenseStatus { State = LicenseState.Licensed, Message = "Сборка для разработки" };
            var now = DateTime.UtcNow;
            // Status is re-read when nothing is cached or the cache is older than one minute. For
            // example, a status cached at t is reused at t+59 s and queried again at t+61 s.
            if (_cached == null || now - _cachedAt > TimeSpan.FromMinutes(1))
            {
                try { _cached = Manager.GetStatus(); }
                catch (Exception ex) { _cached = new LicenseStatus { State = LicenseState.Invalid, Message = "Ошибка проверки лицензии: " + ex.Message }; }
                _cachedAt = now;
            }
            return _cached;
        }

        public static bool CanUse => Check().CanUse;

        /// <summary>
        /// Builds the text shown when use is refused. States without a dedicated message reuse the
        /// status Message with the same key-entry hint appended.
        /// </summary>
        public static string DenyReason(LicenseStatus st)
        {
            switch (st.State)
            {
                case LicenseState.NotActivated:
                    return "Плагин не активирован. Начните пробный период или введите ключ в палитре «Картограмма» (команда KG).";
                case LicenseState.TrialExpired:
                    return "Пробный период закончился. Построенные картограммы остаются в чертежах, "
                         + "но создавать и изменять картограммы можно только с лицензией. "
                         + "Введите ключ в палитре «Картограмма» (команда KG).";
                default:
                    return st.Message + ". Введите ключ в палитре «Картограмма» (команда KG).";
            }
        }

        public static async Task<LicenseStatus> StartTrialAsync() => Update(await Manager.StartTrialAsync());
        public static async Task<LicenseStatus> ActivateAsync(string key) => Update(await Manager.ActivateAsync(key));

        public static LicenseStatus Import(string text) => Update(Manager.Import(text));

        /// <summary>Запрос для офлайн-активации.</summary>
        public static string CreateOfflineRequest(string key) => Manager.CreateOfflineRequest(key);

        private static LicenseStatus Update(LicenseStatus st)
        {
            _cached = st; _cachedAt = DateTime.UtcNow;
            Changed?.Invoke(null, EventArgs.Empty);
            return st;
        }

        /// <summary>
        /// Only clears the cache; the following Check queries the manager again.
        /// </summary>
        public static void Refresh() { _cached = null; Changed?.Invoke(null, EventArgs.Empty); }
    }
}
