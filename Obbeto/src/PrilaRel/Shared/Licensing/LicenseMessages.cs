using System.Runtime.Serialization;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Запрос пробного периода к серверу лицензий.</summary>
    [DataContract]
    internal class TrialRequest
    {
        [DataMember]
        public string Product { get; set; }

        /// <summary>Отпечаток компьютера (<see cref="MachineId"/>).</summary>
        [DataMember]
        public string Machine { get; set; }

        [DataMember]
        public string ClientVersion { get; set; }
    }

    /// <summary>Запрос активации по ключу: онлайн или файлом .req.</summary>
    [DataContract]
    internal sealed class ActivationRequest : TrialRequest
    {
        /// <summary>Ключ в виде XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.</summary>
        [DataMember]
        public string Key { get; set; }
    }

    /// <summary>Ответ сервера: подписанная лицензия или код отказа.</summary>
    [DataContract]
    internal sealed class LicenseResponse
    {
        [DataMember]
        public bool Ok { get; set; }

        /// <summary>Код отказа (<see cref="LicenseErrors"/>).</summary>
        [DataMember]
        public string Error { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>Текст файла лицензии (<see cref="LicenseCodec"/>).</summary>
        [DataMember]
        public string License { get; set; }
    }
}
