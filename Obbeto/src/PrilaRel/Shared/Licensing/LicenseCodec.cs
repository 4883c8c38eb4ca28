using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Файл лицензии: «данные.подпись», обе части в base64. Данные — JSON полей <see cref="LicenseData"/>
    /// и "Format" в UTF-8 (даты — "\/Date(мс)\/" UTC, Kind — число), подпись — RSA PKCS#1 v1.5 с SHA-256
    /// над этими байтами закрытым ключом PrilaRel.
    /// </summary>
    internal static class LicenseCodec
    {
        [DataContract]
        private sealed class Payload
        {
            [DataMember]
            public int Format { get; set; }

            [DataMember]
            public string Id { get; set; }

            [DataMember]
            public string Product { get; set; }

            /// <summary>Обязателен: без него лицензия читалась бы бессрочной (Full = 0).</summary>
            [DataMember(IsRequired = true)]
            public LicenseKind Kind { get; set; }

            [DataMember]
            public string Machine { get; set; }

            [DataMember]
            public DateTime IssuedUtc { get; set; }

            [DataMember]
            public DateTime? ExpiresUtc { get; set; }

            [DataMember]
            public string KeyHint { get; set; }
        }

        /// <summary>
        /// Данные лицензии, если подпись сходится с открытым ключом (CspBlob) и формат свой; иначе null.
        /// JSON разбирается только после проверки подписи.
        /// </summary>
        public static LicenseData Verify(string text, byte[] publicKey)
        {
            var parts = (text ?? "").Trim().Split('.');
            if (parts.Length != 2)
            {
                return null;
            }
            try
            {
                var payload = Convert.FromBase64String(parts[0]);
                var signature = Convert.FromBase64String(parts[1]);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(publicKey);
                    if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return null;
                    }
                }
                using (var ms = new MemoryStream(payload))
                {
                    var p = (Payload)new DataContractJsonSerializer(typeof(Payload)).ReadObject(ms);
                    if (p.Format != LicenseData.FormatVersion)
                    {
                        return null;
                    }
                    return new LicenseData
                    {
                        Id = p.Id, Product = p.Product, Kind = p.Kind, Machine = p.Machine,
                        IssuedUtc = p.IssuedUtc, ExpiresUtc = p.ExpiresUtc, KeyHint = p.KeyHint,
                    };
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is SerializationException)
            {
                return null;
            }
        }
    }
}
