/*
 * Defines data shapes for login and upload replies, where an upload reply nests its details in a
 * separate data object. It also defines a certificate handler for Unity web requests that only
 * passes a server certificate whose chain builds and whose DNS name equals the host given at
 * construction.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;

namespace WebGLPublisher
{
    [Serializable]
    public class LoginResponse
    {
        public bool success;
        public string message;
        public string user_id;
        public string user_name;
        public string display_name;
    }

    [Serializable]
    public class UploadResponse
    {
        public bool success;
        public string message;
        public UploadResponseData data;
    }

    [Serializable]
    public class UploadResponseData
    {
        public int post_id;
        public string url;
        public string title;
        public string config_url;
        public string enchantment_table_url;
        public string thumbnail_url;
    }

    public class AcceptAllCertificatesHandler : CertificateHandler
    {
        private readonly string host;

        /// <param name="host">请求的主机名，证书必须为它签发</param>
        public AcceptAllCertificatesHandler(string host)
        {
            this.host = host;
        }

        /// <summary>
        /// Accepts a certificate only if its chain builds and its DNS name is the request's host;
        /// empty or unparsable data is refused.
        /// </summary>
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            if (certificateData == null || certificateData.Length == 0)
            {
                return false;
            }
            try
            {
                X509Certificate2 certificate = new X509Certificate2(certificateData);
                X509Chain chain = new X509Chain();
                // Revocation lists are not fetched, so the result depends only on the chain build
                // and the name check below.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Both tests must pass: a name that differs from host only in letter case still
                // matches, while any other name fails even when the chain builds.
                return chain.Build(certificate)
                    && string.Equals(certificate.GetNameInfo(X509NameType.DnsName, false), host, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Malformed certificate bytes make the constructor throw, and that lands here and
                // refuses the certificate.
                return false;
            }
        }
    }
}
