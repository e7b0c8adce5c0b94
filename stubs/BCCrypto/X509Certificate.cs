// Replacement for the BCCrypto library: opens the device certificate (a PFX) with System.Security.Cryptography and
// answers a login challenge with its private key. Subject: CN=<sdid>, OU=<devicetype>, O=<appid>, SERIALNUMBER=<sn>.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BCCrypto
{
    /// <summary>A device certificate and the fields of its subject (null when missing).</summary>
    public sealed class BCX509Cert
    {
        public string deviceType;
        public string sdid;
        public string sn;
        public string appid;

        internal X509Certificate2 Certificate;
    }

    public static class X509Certificate
    {
        /// <summary>Opens the PFX (throws when it cannot) and reads the subject.</summary>
        public static BCX509Cert ParsePfx(byte[] pfx, string password)
        {
            var loaded = X509CertificateLoader.LoadPkcs12(pfx, password,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
            var cert = new BCX509Cert { Certificate = loaded };
            foreach (X500RelativeDistinguishedName rdn in loaded.SubjectName.EnumerateRelativeDistinguishedNames())
            {
                if (rdn.HasMultipleElements)
                {
                    continue;
                }
                string value = rdn.GetSingleElementValue();
                switch (rdn.GetSingleElementType().Value)
                {
                    case "2.5.4.3": cert.sdid = value; break;
                    case "2.5.4.11": cert.deviceType = value; break;
                    case "2.5.4.10": cert.appid = value; break;
                    case "2.5.4.5": cert.sn = value; break;
                }
            }
            return cert;
        }

        /// <summary>
        /// Base64 of the RSA PKCS#1 v1.5 SHA-256 signature of the UTF-8 challenge; "" when it cannot sign.
        /// </summary>
        public static string GetEKeyPwd(string challenge, BCX509Cert cert)
        {
            try
            {
                using (RSA rsa = cert.Certificate.GetRSAPrivateKey())
                {
                    if (rsa == null)
                    {
                        return "";
                    }
                    byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                    return Convert.ToBase64String(signature);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
