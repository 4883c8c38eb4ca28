using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Файл запроса активации для компьютера без интернета: JSON запроса, как его шлёт HttpLicenseTransport.</summary>
    internal static class OfflineRequest
    {
        public static string Create(ActivationRequest request)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ActivationRequest)).WriteObject(ms, request);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
