namespace PrilaRel.Shared.Licensing
{
    /// <summary>Файл запроса активации для компьютера без интернета: JSON запроса, как его шлёт HttpLicenseTransport.</summary>
    internal static class OfflineRequest
    {
        public static string Create(ActivationRequest request) => HttpLicenseTransport.Serialize(request);
    }
}
