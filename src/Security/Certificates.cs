/*
 * Creates, installs and looks up a self-signed root certificate and a server certificate issued by
 * it, both named after the machine. Keys come from BouncyCastle RSA generation and certificates
 * from its X509 v3 generator. Each certificate is wrapped as PKCS#12 through a temporary file so
 * it loads as an X509Certificate2 with its private key. The stores are folders of .pfx files under
 * the user data folder, read by OpenStore and written by AddStore, so lookups see only
 * certificates added through this class. EnsureServerCertificate calls EnsureRootCertificate
 * first, because the server certificate is signed with the root's private key, and it records the
 * new thumbprint in the server configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using System.IO;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using elnoTo.Common;

namespace elnoTo.Security
{
    /// <summary>
    /// Handles all self-made certificate methods.
    /// </summary>
    static class CertificateHelper
    {
        ///<summary>
        ///The Certificate subject name.
        ///</summary>
        private static string SubjectName
        {
            // Both certificate names start with this value, and the root and server names differ
            // only in the resource suffix the callers append, so after the machine is renamed both
            // lookups miss the certificates that already exist.
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Returns the current cert.
        /// </summary>
        public static X509Certificate2 FindServerCertificate()
        {
            // The suffix here must match the one EnsureServerCertificate passes to
            // CreateCertificate, or the server certificate it installs is never found again.
            return FindCertificate(StoreName.My, SubjectName + EmbeddedResourceLoader.GetCachedString(78923));
        }

        /// <summary>
        /// Returns the current authority cert.
        /// </summary>
        public static X509Certificate2 FindRootCertificate()
        {
            // Uses the same suffix and store folder as EnsureRootCertificate, so this finds the
            // self-signed authority.
            return FindCertificate(StoreName.Root, SubjectName + EmbeddedResourceLoader.GetCachedString(78964));
        }

        /// <summary>
        /// Gets a certificate from a store.
        /// </summary>
        /// <param name="storeName">The store to seek.</param>
        /// <param name="subject">The certificate name.</param>
        public static X509Certificate2 FindCertificate(StoreName storeName, string subject)
        {
            // The resource prefix added here is the same one CreateCertificate puts before the
            // subject when it builds the X509Name, so the distinguished name searched for matches
            // the one written; passing false as validOnly keeps expired or untrusted certificates
            // in the result.
            X509Certificate2Collection found = OpenStore(storeName).Find(X509FindType.FindBySubjectDistinguishedName, EmbeddedResourceLoader.GetCachedString(78948) + subject, false);

            // Only certificates with a private key count, since the root key signs and the server
            // key serves; the first such match wins, and null comes back when the folder is empty
            // or holds no keyed match.
            foreach (X509Certificate2 certificate in found)
            {
                if (certificate.HasPrivateKey == true)
                    return certificate;
            }

            return null;
        }

        /// <summary>
        /// Returns the string representation of the current certs thumbprint.
        /// </summary>
        public static string GetServerCertificateHash()
        {
            // GetCertHashString gives the thumbprint as a hex string; when there is no server
            // certificate the caller gets an empty string, not null.
            X509Certificate2 certificate = FindServerCertificate();

            if (certificate != null)
            {
                return certificate.GetCertHashString();
            }

            return "";
        }

        /// <summary>
        /// Generates a new RSA key.
        /// </summary>
        public static AsymmetricCipherKeyPair GenerateKeyPair()
        {
            var generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            // Produces 2048-bit RSA keys, seeded from the platform cryptographic generator through
            // BouncyCastle's SecureRandom.
            generator.Init(new KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(new CryptoApiRandomGenerator()), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Gets the byte array of the certificate.
        /// </summary>
        public static byte[] ExportRootCertificate()
        {
            X509Certificate2 certificate = FindRootCertificate();

            if (certificate == null)
                return null;

            // X509ContentType.Cert exports only the DER-encoded public certificate and never the
            // private key; null means no root exists yet.
            return certificate.Export(X509ContentType.Cert);
        }

        /// <summary>
        /// Generates and installs a new certificate on the server, including the private key.
        /// </summary>
        public static bool EnsureRootCertificate()
        {
            // Returns false both when a root already exists and on every failure below, so true
            // means only that a new root was installed in this call.
            X509Certificate2 existing = FindRootCertificate();

            if (existing != null)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78744));
                return false;
            }

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78755));
            AsymmetricCipherKeyPair keyPair = GenerateKeyPair();

            if (keyPair == null)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78827));
                return false;
            }

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78641));
            // An empty DNS name skips the subject alternative name, isAuthority adds CA key usage
            // and basic constraints, and a null issuer makes CreateCertificate sign with this same
            // key pair, which gives a self-signed root.
            var certificate = CreateCertificate(keyPair, SubjectName + EmbeddedResourceLoader.GetCachedString(78964), "", true, null);

            if (certificate != null)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78711) + certificate.CertificateStructure.SerialNumber);
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78509));
                // The friendly name repeats the subject, and the key pair is passed again because
                // the BouncyCastle certificate holds only the public key.
                var pkcs12 = CreatePkcs12Certificate(SubjectName + EmbeddedResourceLoader.GetCachedString(78964), certificate, keyPair);

                if (pkcs12 != null)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78363));
                    // The result of AddToRootStore is not checked; reading the store back decides
                    // success and confirms that FindRootCertificate can see the new file with its
                    // private key.
                    AddToRootStore(pkcs12);
                    X509Certificate2 installed = FindRootCertificate();

                    if (installed != null)
                    {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78371) + installed.GetCertHashString());
                        return true;
                    }

                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78452));
                    return false;
                }
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78240));
                return false;
            }

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78307));
            return false;
        }

        /// <summary>
        /// Regenerate the server cert with the new hostname.
        /// </summary>
        public static bool EnsureServerCertificate(string hostName)
        {
            // Its result is ignored; the lookup below checks whether a root exists afterwards, old
            // or new.
            EnsureRootCertificate();

            var root = FindRootCertificate();

            if (root == null)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78121));
                return false;
            }

            var current = FindServerCertificate();

            if (current != null)
            {
                // The subject alternative name extension is rendered as single-line text so the
                // host name can be searched for in it.
                var alternativeNames = current.Extensions[X509Extensions.SubjectAlternativeName.Id].Format(false);

                // This is a case-insensitive substring test on that text, so hostName "BOX"
                // matches a name "box" in it, and on a match the method returns false without
                // touching the stores.
                if (alternativeNames.ToLower().Contains(hostName.ToLower()))
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78184));
                    return false;
                }

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78026));
                // The old certificate's file is deleted by thumbprint from both store folders
                // before a new one is made; a failure in either removal is only logged.
                RemoveFromPersonalStore(current);
                RemoveFromRootStore(current);
            }

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(77861));
            var keyPair = GenerateKeyPair();

            if (keyPair == null)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(77935));
                return false;
            }

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81847));
            // The new certificate is signed by root, whose private key FindCertificate guarantees,
            // and carries hostName as its only DNS alternative name, which is what the check above
            // reads on the next call.
            var x509 = CreateCertificate(keyPair, SubjectName + EmbeddedResourceLoader.GetCachedString(78923), hostName, false, root);

            if (x509 != null)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81911) + x509.CertificateStructure.SerialNumber);
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81711));
                var certificate = CreatePkcs12Certificate(SubjectName + EmbeddedResourceLoader.GetCachedString(78923), x509, keyPair);

                if (certificate != null)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81767));
                    AddToPersonalStore(certificate);
                    current = FindServerCertificate();

                    if (current != null)
                    {
                        // The thumbprint of the certificate read back is saved as the HTTPS server
                        // certificate hash, so the configuration points at the replacement and not
                        // the removed one.
                        ServerState.Config.SetParameter(ParameterNames.HttpsServerCertificateHash, current.GetCertHashString());
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81577) + current.GetCertHashString());
                        return true;
                    }

                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81660));
                    return false;
                }
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81450));
                return false;
            }

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(78307));
            return false;
        }

        /// <summary>
        /// Creates an X509 certificate.
        /// </summary>
        private static Org.BouncyCastle.X509.X509Certificate CreateCertificate(AsymmetricCipherKeyPair keyPair,
                                               string subject,
                                               string dnsName,
                                               bool isAuthority,
                                               X509Certificate2 issuer)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            // The subject is the resource prefix plus the given name, the same form that
            // FindCertificate searches for.
            var subjectName = new X509Name(EmbeddedResourceLoader.GetCachedString(78948) + subject);
            // Without an issuer the authority name is the certificate's own subject, which makes
            // the root self-issued; with one it is the issuer's subject as .NET renders it.
            var authorityName = issuer != null ? new X509Name(issuer.Subject) : subjectName;
            // The serial number is a random 120-bit probable prime drawn from a new secure
            // generator.
            var serial = Org.BouncyCastle.Math.BigInteger.ProbablePrime(120, CreateRandom());

            if (isAuthority)
            {
                // Only the authority gets a critical KeyUsage that allows certificate and CRL
                // signing in addition to digital signatures.
                KeyUsage keyUsage = new KeyUsage(KeyUsage.DigitalSignature |
                    KeyUsage.KeyCertSign |
                    KeyUsage.CrlSign);

                generator.AddExtension(X509Extensions.KeyUsage, true, keyUsage);
            }

            generator.SetSerialNumber(serial);
            generator.SetSubjectDN(subjectName);

            if (issuer != null)
                generator.SetIssuerDN(new X509Name(issuer.Subject));
            else
                generator.SetIssuerDN(subjectName);

            // Validity runs from seven days before DateTime.Now to five years after it, so a peer
            // whose clock lags by up to a week still sees the certificate as started.
            generator.SetNotAfter(DateTime.Now.AddYears(5));
            generator.SetNotBefore(DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)));
            generator.SetSignatureAlgorithm(EmbeddedResourceLoader.GetCachedString(81527));
            generator.SetPublicKey(keyPair.Public);

            if (!isAuthority)
            {
                // Non-authority certificates get a single non-critical extended key usage whose
                // OID comes from the resource table.
                generator.AddExtension (X509Extensions.ExtendedKeyUsage.Id,
                                 false,
                                new ExtendedKeyUsage (new ArrayList () { new DerObjectIdentifier (EmbeddedResourceLoader.GetCachedString(81507)) }));
            }

            // Null and empty both mean no subject alternative name; otherwise exactly one DNS
            // entry is written.
            if (dnsName != null && dnsName != "")
            {
                Asn1Encodable[] names = new Asn1Encodable[1] {new GeneralName(GeneralName.DnsName, dnsName)};
                var sequence = new DerSequence(names);
                generator.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, sequence);
            }

            // Basic constraints marked critical with CA set to true are what let the root act as
            // issuer for the server certificate.
            if (isAuthority)
                generator.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(true));

            if (issuer != null)
            {
                // The issuer's .NET private key is converted to a BouncyCastle pair, whose public
                // half feeds the authority key identifier and whose private half signs below, so
                // the issuer must carry a private key.
                var issuerKeyPair = Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(issuer.PrivateKey);
                // X509Certificate2.SerialNumber is a hex string, which is why it is parsed in base
                // 16 to reproduce the issuer's serial.
                var authorityKey = new AuthorityKeyIdentifier(
                    Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(issuerKeyPair.Public),
                    new GeneralNames(new GeneralName(authorityName)),
                    new Org.BouncyCastle.Math.BigInteger(issuer.SerialNumber, 16));
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKey);
            }

            Org.BouncyCastle.X509.X509Certificate certificate = null;

            // With no issuer the certificate signs itself with its own private key; otherwise the
            // issuer key is fetched again and used, which makes the result a child of the root.
            if (issuer == null)
                certificate = generator.Generate(keyPair.Private);
            else
                certificate = generator.Generate(
                    Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(issuer.PrivateKey).Private);

            return certificate;
        }

        /// <summary>
        /// Returns a secure random number generator.
        /// </summary>
        private static Random CreateRandom()
        {
            // Each call builds a new SecureRandom over the platform cryptographic generator,
            // returned as System.Random because BouncyCastle's SecureRandom derives from it.
            return new Org.BouncyCastle.Security.SecureRandom(new CryptoApiRandomGenerator());
        }

        /// <summary>
        /// Returns a random string.
        /// </summary>
        private static string RandomLetters(int length)
        {
            var builder = new System.Text.StringBuilder();

            for (int index = 0; index < length; index++)
            {
                // NextDouble lies in [0, 1), so 26 times it plus 65 floors to a value from 65 to
                // 90, the codes of 'A' to 'Z'; for instance 0.5 gives 78, which is 'N'.
                char letter = Convert.ToChar(Convert.ToInt32(Math.Floor(26d * CreateRandom().NextDouble() + 65d)));
                builder.Append(letter);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Imports a certificate into the local certificate store.
        /// </summary>
        public static bool AddToPersonalStore(X509Certificate2 certificate)
        {
            // Any exception from writing the store file is logged with its details and turned into
            // false, so callers learn of failures only through the return value.
            try
            {
                AddStore(StoreName.My, certificate);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81297) + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Imports a certificate to the localmachines trusted certificate authorities.
        /// </summary>
        public static bool AddToRootStore(X509Certificate2 certificate)
        {
            // Handles errors as AddToPersonalStore does, but against the root folder.
            try
            {
                AddStore(StoreName.Root, certificate);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81384) + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Removes the cert from the local cert store.
        /// </summary>
        public static bool RemoveFromPersonalStore(X509Certificate2 certificate)
        {
            try
            {
                RemoveStore(StoreName.My, certificate);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81297) + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Removes the cert from the trusted CA cert store.
        /// </summary>
        public static bool RemoveFromRootStore(X509Certificate2 certificate)
        {
            try
            {
                RemoveStore(StoreName.Root, certificate);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(81384) + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The folder of a certificate store: Mono's X509Store keeps no private keys, so each store is a folder in the
        /// data folder holding per certificate a PKCS#12 file with its key, named by its thumbprint.
        /// </summary>
        private static DirectoryInfo StoreFolder(StoreName storeName)
        {
            // Each StoreName maps to a subfolder of "certificates" in the user-specific directory
            // named after the enum value, so StoreName.Root becomes certificates/Root.
            return new DirectoryInfo(Path.Combine(Path.Combine(ConfigurationStatic.UserSpecificDirectory, "certificates"), storeName.ToString()));
        }

        /// <summary>
        /// Builds a fresh collection from the folder on every call, so files written or deleted by
        /// AddStore and RemoveStore show at once; a missing folder gives an empty collection.
        /// </summary>
        private static X509Certificate2Collection OpenStore(StoreName storeName)
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            DirectoryInfo folder = StoreFolder(storeName);

            if (folder.Exists)
            {
                // Each .pfx file is loaded with the same password AddStore writes it with, and as
                // exportable so the private key can be read out again for signing; a file that
                // cannot be parsed makes the constructor throw, and then the whole lookup fails.
                foreach (FileInfo file in folder.GetFiles("*.pfx"))
                    certificates.Add(new X509Certificate2(file.FullName, "", X509KeyStorageFlags.Exportable));
            }

            return certificates;
        }

        /// <summary>
        /// Writes the certificate, with its private key when it has one, as one PKCS#12 file named
        /// by its thumbprint; File.Create overwrites a file of the same name.
        /// </summary>
        private static void AddStore(StoreName storeName, X509Certificate2 certificate)
        {
            // the PKCS#12 file is written by BouncyCastle: Mono's own export may leave the key out
            Pkcs12Store store = new Pkcs12Store();
            X509CertificateEntry entry = new X509CertificateEntry(DotNetUtilities.FromX509Certificate(certificate));
            store.SetCertificateEntry(certificate.Thumbprint, entry);
            // Without a private key only the certificate entry is saved, and FindCertificate then
            // skips that file.
            if (certificate.HasPrivateKey)
                store.SetKeyEntry(certificate.Thumbprint, new AsymmetricKeyEntry(DotNetUtilities.GetKeyPair(certificate.PrivateKey).Private), new X509CertificateEntry[] { entry });

            // DirectoryInfo.Create does nothing when the folder already exists, so the first add
            // creates the store.
            StoreFolder(storeName).Create();
            using (FileStream stream = File.Create(Path.Combine(StoreFolder(storeName).FullName, certificate.Thumbprint + ".pfx")))
            {
                store.Save(stream, "".ToCharArray(), new SecureRandom(new CryptoApiRandomGenerator()));
            }
        }

        /// <summary>
        /// Removes by thumbprint file name, matching AddStore; File.Delete raises no error when the
        /// file is absent, but a missing folder throws, and the wrapper methods turn that into
        /// false.
        /// </summary>
        private static void RemoveStore(StoreName storeName, X509Certificate2 certificate)
        {
            File.Delete(Path.Combine(StoreFolder(storeName).FullName, certificate.Thumbprint + ".pfx"));
        }

        /// <summary>
        /// Save RSA Key to a temporary file and create local cert with it.
        /// </summary>
        public static X509Certificate2 CreatePkcs12Certificate(string friendlyName, Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricCipherKeyPair keyPair)
        {
            // A fresh 50-letter password protects the temporary file between writing and reloading
            // it.
            string password = RandomLetters(50);
            // GetTempFileName creates an empty file, Create below overwrites it, and the finally
            // block deletes it whether loading succeeds or throws.
            FileInfo tempFile = new FileInfo(Path.GetTempFileName());

            try
            {
                Pkcs12Store store = new Pkcs12Store();
                X509CertificateEntry entry = new X509CertificateEntry(certificate);
                store.SetCertificateEntry(friendlyName, entry);
                store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(keyPair.Private), new X509CertificateEntry[] { entry });

                using (FileStream stream = tempFile.Create())
                {
                    store.Save(stream, password.ToCharArray(), new SecureRandom(new CryptoApiRandomGenerator()));
                }

                // MachineKeySet and PersistKeySet keep the private key in the machine key
                // container after the temporary file is gone, and Exportable lets AddStore pull
                // the key out again through DotNetUtilities.
                return new X509Certificate2(tempFile.FullName, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            finally
            {
                tempFile.Delete();
            }
        }
    }
}
