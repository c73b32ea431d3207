/*
 * Static entry points for certificate store lookups and additions. Each call is forwarded to a
 * replaceable ICertificateStoreMgr, which is a CertificateStoreMgr by default.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Core.NET
{
    public static class CertificateMgr
    {
        private static ICertificateStoreMgr s_CertMgr = new CertificateStoreMgr();

        /// <summary>
        /// The new implementation handles every later call made through this class.
        /// </summary>
        public static void SetService(ICertificateStoreMgr mgr)
        {
            s_CertMgr = mgr;
        }

        /// <summary>
        /// exportable defaults to true, so callers get a key marked exportable unless they pass
        /// false.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStoreBySubject(string subject, StoreLocation loc, string storename, bool exportable = true)
        {
            return s_CertMgr.GetCertificateFromStoreBySubject(subject, loc, storename, exportable);
        }

        public static X509Certificate2 GetCertificateFromStoreByThumbprint(string thumbprint, StoreLocation loc, string storename, bool exportable = true)
        {
            return s_CertMgr.GetCertificateFromStoreByThumbprint(thumbprint, loc, storename, exportable);
        }

        public static bool AddCertificateToStore(X509Certificate2 cert, string storename, StoreLocation loc)
        {
            return s_CertMgr.AddCertificateToStore(cert, storename, loc);
        }
    }
}
