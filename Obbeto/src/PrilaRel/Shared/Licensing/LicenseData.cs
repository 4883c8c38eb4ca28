using System;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Полезная нагрузка файла лицензии, проверяемого по подписи.
    /// </summary>
    internal sealed class LicenseData
    {
        /// <summary>Версия формата файла. Менять только вместе с кодом проверки у всех клиентов.</summary>
        public const int FormatVersion = 1;

        public string Id { get; set; }

        /// <summary>Идентификатор продукта PrilaRel, на который выдан файл.</summary>
        public string Product { get; set; }

        /// <summary>
        /// Only Full is treated as unlimited. Every other kind is evaluated as a trial.
        /// </summary>
        public LicenseKind Kind { get; set; }

        /// <summary>Отпечаток компьютера (<see cref="MachineInfo.Current"/>).</summary>
        public string Machine { get; set; }

        /// <summary>
        /// A trial without ExpiresUtc ends 3 days after this instant.
        /// </summary>
        public DateTime IssuedUtc { get; set; }

        /// <summary>Дата окончания. Для бессрочной лицензии отсутствует — без срока.</summary>
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>Хвост ключа для отображения в интерфейсе («…0A34F»).</summary>
        public string KeyHint { get; set; }
    }
}
