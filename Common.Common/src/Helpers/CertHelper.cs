/*
 * Locates, loads, imports and exports X.509 certificates through the Windows certificate stores
 * and the Authenticode signer of files, and signs files by running SignTool.exe. Store lookups
 * find a certificate by exact Subject, by thumbprint or by the code-signing Enhanced Key Usage.
 * The SignTool methods feed one of these lookups into a single command line that
 * SystemHelper.Instance.RunDosCommand executes, after rejecting shell metacharacters. Most methods
 * report failure through an (IsPassed, ..., Message) tuple, but GetCodeSigningThumbPrint,
 * IsExistsCerticate and GetLocalMachineStoresNames let exceptions reach the caller.
 */
using Common.Common.Generics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;

namespace Common.Common.Helpers
{
    public class CertHelper : Singleton<CertHelper>
    {
        /// <summary>
        /// Characters that cmd.exe treats as operators or quoting. Values are placed into a single
        /// command line, only the file path quoted, so any of these characters could split or
        /// redirect that command.
        /// </summary>
        private static readonly char[] _unsafeCommandChars = { '&', '|', '<', '>', '^', '"', '\r', '\n' };
        /// <summary>
        /// Null entries are skipped, and the first value containing any listed character returns
        /// true: ("app.dll", "My", "a&amp;b") is rejected because of the '&amp;'.
        /// </summary>
        private static bool HasUnsafeCommandChars(params string[] values)
        {
            foreach (var value in values)
            {
                if (value != null && value.IndexOfAny(_unsafeCommandChars) >= 0)
                    return true;
            }
            return false;
        }
        public (bool IsPassed, string Message) ExportCertificate(string sourceFile, string outputPath)
        {
            // Missing source files are reported before any directory is created.
            if (!sourceFile.IsExists())
                return (false, "File not exists");
            try
            {
                outputPath.ToCreateDirectory();
                // Load our certificate file.
                X509Certificate signer = X509Certificate.CreateFromSignedFile(sourceFile);
                // A zero hash code is treated as meaning no publisher certificate was found.
                if (signer.GetHashCode() != 0)
                {
                    Console.WriteLine(signer.ToString(true));
                    // The DER-encoded certificate is written as bare base64 text, with no PEM
                    // header lines.
                    string certContents =
                        Convert.ToBase64String(signer.Export(X509ContentType.Cert));
                    // The file name is the certificate hash in hex, so exporting the same signer
                    // twice overwrites the same .cer file.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(outputPath, signer.GetCertHashString() + ".cer"), certContents);
                    return (true, "ok");
                }
                return (false, "Assembly isn't signed by a software publisher certificate");
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                return (false, ex.Message);
            }
            catch (System.Security.Cryptography.CryptographicException cex)
            {
                return (false, cex.Message);
            }
        }
        /// <summary>
        /// Returns IsPassed true even when nothing matches; callers must check Certificate for
        /// null. cn must equal the full Subject string exactly, for example "CN=Foo, O=Bar", not
        /// just the CN value. The store is opened read-only.
        /// </summary>
        public (bool IsPassed, X509Certificate2 Certificate, string Message) GetCertificateFromStore(string storeName,StoreLocation sl, string cn)
        {
            try
            {
                X509Store x509Store = new X509Store(storeName.ToString(), sl);
                x509Store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection = x509Store.Certificates;
                X509Certificate2 certificate = null;
                // The first certificate in store enumeration order wins if several share the same
                // Subject.
                foreach (X509Certificate2 item in collection)
                {
                    if (item.Subject == cn)
                    {
                        certificate = item;
                        break;
                    }
                }
                x509Store.Close();
                return (true, certificate, "");
            }
            catch (Exception ex)
            {
                return (false,null, ex.Message);
            }
        }
        public (bool IsPassed, X509Certificate2 Certificate, string Message) GetCertificateFromStoreThumprint(string storeName, StoreLocation sl, string thumprint)
        {
            try
            {
                X509Store x509Store = new X509Store(storeName.ToString(), sl);
                x509Store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection = x509Store.Certificates;
                X509Certificate2 certificate = null;
                foreach (X509Certificate2 item in collection)
                {
                    // Exact, case-sensitive string comparison: X509Certificate2.Thumbprint is
                    // uppercase hex with no spaces, so a lowercase or spaced thumbprint never
                    // matches.
                    if (item.Thumbprint == thumprint)
                    {
                        certificate = item;
                        break;
                    }
                }
                x509Store.Close();
                // IsPassed is true even when nothing matched, so callers must also check
                // Certificate for null, as SignToolWithThumprint does.
                return (true, certificate, "");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }
        public (bool IsPassed, X509Certificate2 Certificate, string Message) GetCodeSigningCertificate(string storeName, StoreLocation storeLocation)
        {
            try
            {
                X509Certificate2 certificate = null;
                X509Store store = new X509Store(storeName, storeLocation);
                // OpenExistingOnly makes a store name that does not exist throw, which the catch
                // reports as IsPassed false with the exception message.
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certCollection = store.Certificates;
                // The single find flag breaks out of all three nested loops once the first
                // code-signing certificate is found.
                bool find = false;
                for (int i = 0; i < certCollection.Count; i++)
                {
                    if (find)
                        break;
                    X509ExtensionEnumerator enhanced = certCollection[i].Extensions.GetEnumerator();
                    while (enhanced.MoveNext())
                    {
                        X509Extension current = enhanced.Current;
                        if (find)
                            break;
                        // 2.5.29.37 is the Enhanced Key Usage extension; OIDs, unlike friendly
                        // names, do not depend on the OS display language.
                        if (current.Oid.Value == "2.5.29.37")
                        {
                            // The Extensions collection surfaces the Enhanced Key Usage extension
                            // as X509EnhancedKeyUsageExtension, so the as-cast yields the typed
                            // object whose EKU OIDs are scanned.
                            var enhancedKeyUsageExtension = current as X509EnhancedKeyUsageExtension;
                            var enhancedKeyUsages = enhancedKeyUsageExtension.EnhancedKeyUsages;
                            OidEnumerator oid = enhancedKeyUsages.GetEnumerator();
                            while (oid.MoveNext())
                            {
                                Oid currentOid = oid.Current;
                                if (find)
                                    break;
                                // 1.3.6.1.5.5.7.3.3 is the standard id-kp-codeSigning OID.
                                if (currentOid.Value == "1.3.6.1.5.5.7.3.3")
                                {
                                    find = true;
                                    certificate = certCollection[i];
                                    break;
                                }
                            }
                        }
                    }
                }
                store.Close();
                // Unlike the Subject and thumbprint lookups, IsPassed here is false when no
                // certificate qualifies.
                return (find, certificate, "");
            }
            catch (Exception ex)
            {
                return (false,null,ex.Message);
            }
        }
        public (bool IsPassed, X509Certificate2 Certificate, string Message) GetCodeSigningCertificate(string storeName, StoreLocation storeLocation,string thumbprint)
        {
            try
            {
                X509Certificate2 certificate = null;
                X509Store store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certCollection = store.Certificates;
                bool find = false;
                for (int i = 0; i < certCollection.Count; i++)
                {
                    if (find)
                        break;
                    X509ExtensionEnumerator enhanced = certCollection[i].Extensions.GetEnumerator();
                    while (enhanced.MoveNext())
                    {
                        X509Extension current = enhanced.Current;
                        if (find)
                            break;
                        if (current.Oid.Value == "2.5.29.37")
                        {
                            var enhancedKeyUsageExtension = current as X509EnhancedKeyUsageExtension;
                            var enhancedKeyUsages = enhancedKeyUsageExtension.EnhancedKeyUsages;
                            OidEnumerator oid = enhancedKeyUsages.GetEnumerator();
                            while (oid.MoveNext())
                            {
                                Oid currentOid = oid.Current;
                                if (find)
                                    break;
                                // Both conditions must hold on the same certificate: a thumbprint
                                // match without the code-signing EKU, or the reverse, keeps
                                // searching.
                                if (currentOid.Value == "1.3.6.1.5.5.7.3.3" && certCollection[i].Thumbprint == thumbprint)
                                {
                                    find = true;
                                    certificate = certCollection[i];
                                    break;
                                }
                            }
                        }
                    }
                }
                store.Close();
                return (find, certificate, "");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }
        public (bool IsPassed, int ExitCode, string Message) SignTool(string filePath, string storeName, StoreLocation sl, string cn, string timeStampUrl)
        {
            // The Subject must be given in full for the lookup to match; an empty value is refused
            // before the store is opened.
            if (cn.IsNullOrEmpty())
                return (false, -1, "CN name can not be null or empty!");
            // A default RFC 3161 timestamp server is used when none is given.
            if (timeStampUrl.IsNullOrEmpty())
                timeStampUrl = "http://timestamp.digicert.com";
            // cn is not checked because it never enters the command line; only the store name,
            // timestamp URL and file path are inserted as given.
            if (HasUnsafeCommandChars(filePath, storeName, timeStampUrl))
                return (false, -1, "Invalid characters in command arguments!");
            var certificateResponseItem = GetCertificateFromStore(storeName, sl, cn);
            // A failed lookup falls through to return the lookup's own error message with exit
            // code -1.
            if (certificateResponseItem.IsPassed)
            {
                string tool = "SignTool.exe";
                X509Certificate2 cert = certificateResponseItem.Certificate;
                if (cert == null)
                    return (false, -1, "Certificate not found!");
                // /sm tells SignTool to search the machine store instead of the current user's,
                // matching the location the certificate was found in.
                var sm = sl == StoreLocation.LocalMachine ? " /sm" : "";
                // The command selects the certificate by its SHA-1 thumbprint within store /s,
                // requests a SHA-256 timestamp (/tr, /td) and a SHA-256 file digest (/fd). For a
                // LocalMachine "My" store it reads: SignTool.exe sign /a /debug /sm /tr <url> /td
                // sha256 /fd sha256 /s My /sha1 <THUMBPRINT> "app.dll". Only the file path is
                // quoted.
                var signCommand = $@"{tool} sign /a /debug{sm} /tr {timeStampUrl} /td sha256 /fd sha256 /s {storeName.ToString()} /sha1 {cert.Thumbprint} ""{filePath}""";
                // The tool is referenced by its bare name both in this check and in the command
                // itself.
                if (tool.IsExists())
                {
                    var signResponseItem = SystemHelper.Instance.RunDosCommand(signCommand);
                    // RunDosCommand's outcome, exit code and error text are passed through
                    // unchanged.
                    return (signResponseItem.isPassed, signResponseItem.exitCode, signResponseItem.errorMessage);
                }
                else
                {
                    return (false, -1, $"{tool} not found");
                }
            }
            return (false, -1, certificateResponseItem.Message);
        }
        public (bool IsPassed, int ExitCode, string Message) SignToolWithThumprint(string filePath, string storeName, StoreLocation sl, string thumprint, string timeStampUrl)
        {
            // The thumbprint argument is only used for the store lookup; the value put into the
            // command is cert.Thumbprint as read from the store, so it needs no character check.
            if (thumprint.IsNullOrEmpty())
                return (false, -1, "Thumprint name can not be null or empty!");
            if (timeStampUrl.IsNullOrEmpty())
                timeStampUrl = "http://timestamp.digicert.com";
            if (HasUnsafeCommandChars(filePath, storeName, timeStampUrl))
                return (false, -1, "Invalid characters in command arguments!");
            var certificateResponseItem = GetCertificateFromStoreThumprint(storeName, sl, thumprint);
            if (certificateResponseItem.IsPassed)
            {
                string tool = "SignTool.exe";
                X509Certificate2 cert = certificateResponseItem.Certificate;
                if (cert == null)
                    return (false, -1, "Certificate not found!");
                var sm = sl == StoreLocation.LocalMachine ? " /sm" : "";
                var signCommand = $@"{tool} sign /a /debug{sm} /tr {timeStampUrl} /td sha256 /fd sha256 /s {storeName.ToString()} /sha1 {cert.Thumbprint} ""{filePath}""";
                if (tool.IsExists())
                {
                    var signResponseItem = SystemHelper.Instance.RunDosCommand(signCommand);
                    return (signResponseItem.isPassed, signResponseItem.exitCode, signResponseItem.errorMessage);
                }
                else
                {
                    return (false, -1, $"{tool} not found");
                }
            }
            return (false, -1, certificateResponseItem.Message);
        }
        /// <summary>
        /// Always searches the LocalMachine location and returns the thumbprint of the first
        /// certificate carrying the code-signing EKU, or an empty string when none does.
        /// </summary>
        public string GetCodeSigningThumbPrint(string storeName)
        {
            try
            {
                X509Store store = new X509Store(storeName.ToString(), StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certificateCollection = store.Certificates;
                for (int i = 0; i < certificateCollection.Count; i++)
                {
                    X509ExtensionEnumerator enhanced = certificateCollection[i].Extensions.GetEnumerator();
                    while (enhanced.MoveNext())
                    {
                        X509Extension current = enhanced.Current;
                        if (current.Oid.Value == "2.5.29.37")
                        {
                            var enhancedKeyUsageExtension = current as X509EnhancedKeyUsageExtension;
                            var enhancedKeyUsages = enhancedKeyUsageExtension.EnhancedKeyUsages;
                            OidEnumerator oid = enhancedKeyUsages.GetEnumerator();
                            while (oid.MoveNext())
                            {
                                Oid currentOid = oid.Current;
                                if (currentOid.Value == "1.3.6.1.5.5.7.3.3")
                                {
                                    // The store is closed before the early return, because the
                                    // return skips the Close after the loops.
                                    store.Close();
                                    return certificateCollection[i].Thumbprint;
                                }
                            }
                        }
                    }
                }
                store.Close();
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Unlike the tuple-returning lookups, any failure here, such as a missing store
                // under OpenExistingOnly, reaches the caller as an exception.
                throw ex;
            }
        }
        public (bool IsPassed, X509Certificate2Collection Certificates, string Message) GetAllCodeSigningCertificate(string storeName, StoreLocation storeLocation)
        {
            try
            {
                X509Certificate2Collection result = new X509Certificate2Collection();
                X509Store store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certCollection = store.Certificates;
                bool find = false;
                for (int i = 0; i < certCollection.Count; i++)
                {
                    X509ExtensionEnumerator enhanced = certCollection[i].Extensions.GetEnumerator();
                    while (enhanced.MoveNext())
                    {
                        X509Extension current = enhanced.Current;
                        if (current.Oid.Value == "2.5.29.37")
                        {
                            var enhancedKeyUsageExtension = current as X509EnhancedKeyUsageExtension;
                            var enhancedKeyUsages = enhancedKeyUsageExtension.EnhancedKeyUsages;
                            OidEnumerator oid = enhancedKeyUsages.GetEnumerator();
                            while (oid.MoveNext())
                            {
                                Oid currentOid = oid.Current;
                                // There is no early exit, so the scan covers every certificate in
                                // the store and collects all that carry the code-signing EKU.
                                if (currentOid.Value == "1.3.6.1.5.5.7.3.3")
                                {
                                    result.Add(certCollection[i]);
                                    find = true;
                                }
                            }
                        }
                    }
                }
                store.Close();
                // IsPassed is true only when at least one certificate was collected; otherwise an
                // empty collection comes back with IsPassed false.
                return (find, result, "");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }
        /// <summary>
        /// Searches only the LocalMachine location and, on a thumbprint match, returns the
        /// certificate's Subject in Message. Lookup errors are thrown rather than returned.
        /// </summary>
        public (bool IsPassed, string Message) IsExistsCerticate(StoreName storeName, string willSearchThumbPrint)
        {
            try
            {
                X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certCollection = store.Certificates;
                for (int i = 0; i < certCollection.Count; i++)
                {
                    if (certCollection[i].Thumbprint == willSearchThumbPrint)
                    {
                        store.Close();
                        return (true, certCollection[i].Subject);
                    }
                }
                store.Close();
                return (false, string.Empty);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public (bool IsPassed, string Message) ImportCertificate(string fullFilePath, SecureString secureString, StoreName storeName, StoreLocation storeLocation)
        {
            try
            {
                X509Certificate2 certificate = null;
                // The extension test is case-insensitive, so ".PFX" and ".Cer" are accepted; any
                // other extension leaves certificate null and yields "Certificate is null".
                if (fullFilePath.GetExtension().ToLowerEng() == ".pfx")
                {
                    // MachineKeySet places the private key in the machine key container,
                    // PersistKeySet keeps it after the object is released, and Exportable lets the
                    // key be exported again later.
                    certificate = new X509Certificate2(fullFilePath, secureString, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                }
                else if (fullFilePath.GetExtension().ToLowerEng() == ".cer")
                {
                    // A .cer file carries only the public certificate, so no password is used.
                    certificate = new X509Certificate2(fullFilePath);
                }
                if (certificate != null)
                {
                    X509Store x509Store = new X509Store(storeName, storeLocation);
                    // ReadWrite is needed to add a certificate; the caller must have write access
                    // to the chosen store and location.
                    x509Store.Open(OpenFlags.ReadWrite);
                    x509Store.Add(certificate);
                    x509Store.Close();
                    return (true, "");
                }
                return (false, $"Certificate is null");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
        public string[] GetLocalMachineStoresNames()
        {
            List<string> result = new List<string>();
            // Store names come from the subkeys of the machine's SystemCertificates registry key.
            // Nothing here catches exceptions, so one store that fails to open aborts the whole
            // listing.
            using (RegistryKey rs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SystemCertificates", false))
            {
                foreach (var item in rs.GetSubKeyNames())
                {
                    X509Store store = new X509Store(item, StoreLocation.LocalMachine);
                    // Each name is opened read-only, and the store's own Name is recorded rather
                    // than the raw subkey text.
                    store.Open(OpenFlags.ReadOnly);
                    result.Add(store.Name);
                    store.Close();
                }
            }
            return result.ToArray();
        }
        public (bool IsPassed, X509Certificate2 Certificate, string Message) GetCertificateFromFile(string fullFilePath, SecureString secureString)
        {
            try
            {
                X509Certificate2 certificate = null;
                // Loads the file the same way ImportCertificate does but adds it to no store. With
                // PersistKeySet, a .pfx private key is still written to the machine key container.
                if (fullFilePath.GetExtension().ToLowerEng() == ".pfx")
                {
                    certificate = new X509Certificate2(fullFilePath, secureString, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                }
                else if (fullFilePath.GetExtension().ToLowerEng() == ".cer")
                {
                    certificate = new X509Certificate2(fullFilePath);
                }
                if (certificate != null)
                {
                    return (true, certificate, "");
                }
                return (false, null, $"Certificate is null");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }
        /// <summary>
        /// Returns true only when the certificate's Enhanced Key Usage extension lists the
        /// code-signing OID. A certificate without that extension returns false, and a null
        /// certificate fails inside the try, giving false with the exception message.
        /// </summary>
        public (bool IsPassed, string Message) HasCodeSigning(X509Certificate2 certificate)
        {
            bool hasEku = false;
            try
            {
                var enhanced = certificate.Extensions.GetEnumerator();
                while (enhanced.MoveNext())
                {
                    X509Extension current = enhanced.Current;
                    if (hasEku)
                        break;
                    if (current.Oid.Value == "2.5.29.37")
                    {
                        var enhancedKeyUsageExtension = current as X509EnhancedKeyUsageExtension;
                        var enhancedKeyUsages = enhancedKeyUsageExtension.EnhancedKeyUsages;
                        OidEnumerator oid = enhancedKeyUsages.GetEnumerator();
                        while (oid.MoveNext())
                        {
                            Oid currentOid = oid.Current;
                            if (hasEku)
                                break;
                            if (currentOid.Value == "1.3.6.1.5.5.7.3.3")
                            {
                                hasEku = true;
                                break;
                            }
                        }
                    }
                }
                return (hasEku, "");
            }
            catch (Exception ex)
            {

                return (false, ex.Message);
            }
        }
    }
}
