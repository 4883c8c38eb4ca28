/*
 * Posts a request object to a server path and returns the parsed reply, so LicenseManager can be
 * given any transport.
 */
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Обмен с сервером лицензий.</summary>
    internal interface ILicenseTransport
    {
        Task<LicenseResponse> PostAsync(string path, object request);
    }
}
