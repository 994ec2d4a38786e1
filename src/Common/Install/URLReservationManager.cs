using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace elnoTo.Common.Install
{
    /// <summary>
    /// Moves the firewall rule and the HTTP URL reservation of a service port from the old port to the new one
    /// (with the server certificate for HTTPS). Here no firewall rule and no URL reservation is needed to listen
    /// on a port; what an HTTPS port needs is its certificate where Mono's HttpListener looks for it:
    /// &lt;port&gt;.cer and &lt;port&gt;.pvk in ~/.config/.mono/httplistener (XDG_CONFIG_HOME/.mono/httplistener).
    /// </summary>
    internal static class URLReservationManager
    {
        public static void UpdateFirewallRules(int oldPort, int newPort, string ruleName)
        {
            Logger.LogVerbose("No firewall rule to move for " + ruleName + " (" + oldPort + " -> " + newPort + ")");
        }

        public static void DoReservation(int oldPort, int newPort, string url)
        {
            DoReservation(oldPort, newPort, url, null);
        }

        public static void DoReservation(int oldPort, int newPort, string url, string certificateHash)
        {
            // Without a certificate hash (plain HTTP) no files are written.
            if (certificateHash == null || certificateHash == "")
            {
                Logger.LogVerbose("No URL reservation needed for " + url + " on port " + newPort);
                return;
            }

            X509Certificate2 certificate = Security.CertificateHelper.FindServerCertificate();
            // Only the named certificate is bound. Another one, or none, throws before any file
            // changes.
            if (certificate == null || certificate.GetCertHashString() != certificateHash)
                throw new Exception("The server certificate " + certificateHash + " was not found");

            string folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono"), "httplistener");
            Directory.CreateDirectory(folder);
            // File.Delete does nothing for a missing file, so a first binding works. Delete comes
            // before writing, so oldPort == newPort still ends with both files.
            File.Delete(Path.Combine(folder, oldPort + ".cer"));
            File.Delete(Path.Combine(folder, oldPort + ".pvk"));

            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            // ExportParameters(true) needs an exportable private key. The key is copied into an
            // RSACryptoServiceProvider because ExportCspBlob belongs to that class.
            key.ImportParameters(((RSA)certificate.PrivateKey).ExportParameters(true));
            byte[] blob = key.ExportCspBlob(true);
            using (BinaryWriter pvk = new BinaryWriter(File.Create(Path.Combine(folder, newPort + ".pvk"))))
            {
                // PVK header: magic, reserved, key type (exchange), not encrypted, no salt, length of the key blob
                foreach (uint field in new uint[] { 0xb0b5f11e, 0, 1, 0, 0, (uint)blob.Length })
                    pvk.Write(field);
                pvk.Write(blob);
            }
            // The .cer holds only the public certificate.
            File.WriteAllBytes(Path.Combine(folder, newPort + ".cer"), certificate.Export(X509ContentType.Cert));
            Logger.LogVerbose("Certificate " + certificateHash + " bound to port " + newPort + " for " + url);
        }
    }
}
