/*
 * Builds the license manager from the embedded public key, the caller's product and version, the
 * default store directory, the current machine info and an HTTP transport aimed at the configured
 * server.
 */
using System;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Сборка менеджера лицензий для плагина PrilaRel.</summary>
    internal static class PrilaRelLicensing
    {
        /// <summary>Переменная окружения с адресом сервера лицензий, например http://127.0.0.1:8765/.</summary>
        public const string ServerVariable = "PRILAREL_LICENSE_SERVER";

        private const string DefaultServer = "https://prilarel.ru/";

        /// <summary>Открытый ключ подписи лицензий (RSA, CspBlob).</summary>
        private const string PublicKey =
            "BgIAAACkAABSU0ExAAgAAAEAAQC3sPxm95V45k2/XgrL85rgYxiapvupAlMaiVh3S7H4pcvXTHZz0Bl5TDEdenqtSaSjd1Bj5AspECIYizh6DDSo8CAMLuEIwjr+XMjfzbSaDzfcgRP7R8ukgj0R9/8tblw6via5IDl/aaII1lzi/uXEJqm8Qvx3jAoJWqv3SHQUPr9szbkWz6YtabI/i9H1mryBilC4kGW921XZlLFXsudnROpBITyBvZMpzGMQoHJX7DxjW52ohx05KQwRovBcu+fqy0edeqtkywWSjy5s5RLQ2jf7T0/jImV74M9+PBxOh0gJuMtt/0DbCD/LxPhhTsgRogNsbD2LyJty185Fp3Oi";

        public static LicenseManager CreateManager(string product, string version)
        {
            // An environment variable holding non-whitespace text replaces the built-in server
            // address, so a local test server can be used without rebuilding.
            var server = Environment.GetEnvironmentVariable(ServerVariable);
            // The key constant is decoded from base64 on each call, and the manager receives those
            // raw CspBlob bytes.
            return new LicenseManager(product, Convert.FromBase64String(PublicKey), version, LicenseManager.DefaultStoreDir,
                MachineInfo.Current, new HttpLicenseTransport(string.IsNullOrWhiteSpace(server) ? DefaultServer : server));
        }
    }
}
