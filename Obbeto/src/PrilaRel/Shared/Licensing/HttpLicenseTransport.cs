/*
 * Sends license requests to the license server as JSON over HTTP POST and turns the reply into a
 * LicenseResponse. One shared HttpClient with a 20-second timeout is built when the type is first
 * used, and TLS 1.2 is added to the process-wide protocol set at that moment. Each instance only
 * holds the base address that request paths are resolved against. Connection failures, timeouts
 * and unreadable bodies all surface as LicenseException with a user-facing message.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Обмен с сервером лицензий по HTTP: JSON-запрос и разбор ответа.</summary>
    internal sealed class HttpLicenseTransport : ILicenseTransport
    {
        private static readonly HttpClient Http = CreateClient();
        private readonly Uri _base;

        public HttpLicenseTransport(string baseUrl)
        {
            // The trailing slash matters because relative Uri resolution replaces the last segment
            // of a base without one. A base of .../api with path trial would otherwise resolve to
            // .../trial instead of .../api/trial.
            _base = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
        }

        private static HttpClient CreateClient()
        {
            // .NET Framework 4.8 по умолчанию не всегда согласует TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            return new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        public async Task<LicenseResponse> PostAsync(string path, object request)
        {
            var json = Serialize(request);
            HttpResponseMessage resp;
            try
            {
                resp = await Http.PostAsync(new Uri(_base, path),
                    new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new LicenseException("Нет связи с сервером лицензий. Проверьте подключение к интернету или активируйте без интернета.");
            }
            catch (TaskCanceledException)
            {
                throw new LicenseException("Сервер лицензий не отвечает. Повторите попытку позже или активируйте без интернета.");
            }
            using (resp)
            {
                // The body is parsed whatever the status code, so an error reply that is still a
                // valid LicenseResponse reaches the caller instead of becoming an exception.
                var body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                try
                {
                    using (var ms = new MemoryStream(body))
                    {
                        return (LicenseResponse)new DataContractJsonSerializer(typeof(LicenseResponse)).ReadObject(ms);
                    }
                }
                catch (Exception)
                {
                    // Only the status code goes into the message, because the body could not be
                    // read as a response.
                    throw new LicenseException(string.Format("Сервер лицензий вернул неожиданный ответ ({0}).", (int)resp.StatusCode));
                }
            }
        }

        internal static string Serialize(object o)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(o.GetType()).WriteObject(ms, o);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
