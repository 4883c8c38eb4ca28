using System;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Состояние лицензии для проверки в командах и для палитры.</summary>
    internal sealed class LicenseStatus
    {
        public LicenseState State { get; set; }

        /// <summary>Текст для пользователя.</summary>
        public string Message { get; set; }

        /// <summary>Хвост ключа действующей лицензии.</summary>
        public string KeyHint { get; set; }

        /// <summary>Окончание пробного периода (UTC).</summary>
        public DateTime? TrialEndsUtc { get; set; }

        /// <summary>Можно ли создавать и изменять чертежи: лицензия или идущий пробный период.</summary>
        public bool CanUse => State == LicenseState.Licensed || State == LicenseState.Trial;
    }
}
