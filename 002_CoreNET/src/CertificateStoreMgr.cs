/*
 * Works with X509Store: each method opens the named store at the given location, acts on it, and
 * closes it in a finally block even when an exception escapes. Lookups return a new object rather
 * than the store's own certificate. They export the first match to PFX with a per-call random
 * password and import it again with key flags from getX509KeyStorageFlags. A lookup with no match
 * returns null. Exceptions from opening, exporting or importing propagate to the caller.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Core.NET
{
    public class CertificateStoreMgr : ICertificateStoreMgr
    {
        /// <summary>
        /// MachineKeySet stores the imported private key in the machine key store. It is not
        /// persisted, so each lookup's copy is removed when its certificate object is released.
        /// </summary>
        private static X509KeyStorageFlags getX509KeyStorageFlags(bool exportable)
        {
            // Example: exportable false gives MachineKeySet alone, and true gives MachineKeySet |
            // Exportable.
            X509KeyStorageFlags flags = X509KeyStorageFlags.MachineKeySet;
            if(exportable)
            {
                flags |= X509KeyStorageFlags.Exportable;
            }
            return flags;
        }

        public X509Certificate2 GetCertificateFromStoreBySubject(string subject, StoreLocation loc, string storename, bool exportable)
        {
            X509Store personalStore = new X509Store(storename, loc);
            try
            {
                personalStore.Open(OpenFlags.ReadOnly);
                var certsInStore = personalStore.Certificates;
                // Keeps only certificates valid at the current local time before the name search.
                // validOnly false means no chain check is made.
                var validCerts = certsInStore.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                // When several certificates match, index 0 is used below, so the result depends on
                // the order of the store's entries.
                var foundCerts = validCerts.Find(X509FindType.FindBySubjectName, subject, false);
                if (foundCerts.Count == 0)
                {
                    return null;
                }

                // using an exportable private key triggers a WindowsCryptographicException
                // no idea why but we can circumvent with these shenanigans
                string password = Guid.NewGuid().ToString();
                // The password exists only for this export and the import on the next line.
                var foundCertBytes = foundCerts[0].Export(X509ContentType.Pfx, password);
                var cert = new X509Certificate2(foundCertBytes, password, getX509KeyStorageFlags(exportable));
                password = "";
                foundCertBytes = new byte[0];
                return cert;
            }
            finally
            {
                personalStore.Close();
            }
        }

        public X509Certificate2 GetCertificateFromStoreByThumbprint(string thumbprint, StoreLocation loc, string storename, bool exportable)
        {
            X509Certificate2 certificate = null;
            X509Store personalStore = new X509Store(storename, loc);
            try
            {
                personalStore.Open(OpenFlags.ReadOnly);
                var certsInStore = personalStore.Certificates;
                // Unlike the subject lookup there is no time filter, so an expired certificate
                // with this thumbprint is still returned.
                var foundCerts = certsInStore.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (foundCerts.Count > 0)
                {
                    // using an exportable private key triggers a WindowsCryptographicException
                    // no idea why but we can circumvent with these shenanigans
                    string password = Guid.NewGuid().ToString();
                    var foundCertBytes = foundCerts[0].Export(X509ContentType.Pfx, password);
                    certificate = new X509Certificate2(foundCertBytes, password, getX509KeyStorageFlags(exportable));
                    password = "";
                    foundCertBytes = new byte[0];
                }
            }
            finally
            {
                 personalStore.Close();
            }

            return certificate;
        }

        public bool AddCertificateToStore(X509Certificate2 cert, string storename, StoreLocation loc)
        {
            X509Store personalStore = new X509Store(storename, loc);
            try
            {
                // MaxAllowed opens the store with the highest access the caller is granted, which
                // Add needs to write.
                personalStore.Open(OpenFlags.MaxAllowed);
                personalStore.Add(cert);
            }
            finally
            {
                personalStore.Close();
            }

            // The method only ever returns true; a failure to open or add surfaces as an exception
            // after the store is closed.
            return true;
        }
    }
}
