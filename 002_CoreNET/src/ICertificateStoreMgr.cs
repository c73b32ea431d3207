using System.Security.Cryptography.X509Certificates;

namespace Core.NET
{
    /// <summary>
    /// Store access behind CertificateMgr; CertificateStoreMgr is the implementation the process
    /// uses unless SetService replaces it.
    /// </summary>
    public interface ICertificateStoreMgr
    {
        X509Certificate2 GetCertificateFromStoreBySubject(string subject, StoreLocation loc, string storename, bool exportable);

        X509Certificate2 GetCertificateFromStoreByThumbprint(string thumbprint, StoreLocation loc, string storename, bool exportable);

        bool AddCertificateToStore(X509Certificate2 cert, string storename, StoreLocation loc);
    }
}
