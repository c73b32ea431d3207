/*
 * Runs one pass through Core.NET from the command line. Branding.Initialize loads the resource DLL
 * before any Branding value is read, and each value is then printed. The PFX is loaded, added to
 * the CurrentUser My store and read back from the store by thumbprint. That copy is bound to the
 * given port through HttpApi. Main returns 0, or 2 when fewer than four arguments are given.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Core.NET;

namespace CoreNetExample
{
    /// <summary>
    /// Uses Core.NET as a caller would: traces to the console, reads the branding from a resource
    /// DLL, adds a certificate to the CurrentUser store and binds it to a port.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: CoreNetExample <resource.dll> <port> <certificate.pfx> <pfx password>");
                return 2;
            }

            // The listener is added before any Core.NET call, so Trace output from the calls below
            // reaches the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            Branding.Initialize(args[0]);
            Console.WriteLine($"Product type:      {Branding.ProductType}");
            Console.WriteLine($"Product:           {Branding.ProductName} / {Branding.ProductLongNameLine1} / {Branding.ProductLongNameLine2}");
            Console.WriteLine($"Company:           {Branding.CompanyNameForDisplay} (registry {Branding.CompanyNameForRegistry}, folder {Branding.CompanyNameForFolder})");
            Console.WriteLine($"Copyright:         {Branding.CopyrightText}");
            Console.WriteLine($"Guest accounts:    {Branding.IsGuestAcctFeatureSupported()}");
            // A missing image prints as 0 bytes through ?. and ??, so the line still prints.
            Console.WriteLine($"Logos and icon:    {Branding.CompanyLogo?.Length ?? 0}, {Branding.ProductLogo?.Length ?? 0} and {Branding.FavIcon?.Length ?? 0} bytes");

            // PersistKeySet keeps the private key after this object is disposed, so the key added
            // to the store outlives the using block.
            using (var pfx = X509CertificateLoader.LoadPkcs12FromFile(args[2], args[3], X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet))
            {
                CertificateMgr.AddCertificateToStore(pfx, "My", StoreLocation.CurrentUser);
                // The store's copy, found by the PFX thumbprint, is bound. ushort.Parse throws on
                // a port outside 0 to 65535, and each run passes a new Guid.
                X509Certificate2 cert = CertificateMgr.GetCertificateFromStoreByThumbprint(pfx.Thumbprint, StoreLocation.CurrentUser, "My");
                bool bound = HttpApi.BindCertificateToPort(cert.Thumbprint, "My", ushort.Parse(args[1]), Guid.NewGuid());
                Console.WriteLine($"Certificate {cert.Subject} ({cert.Thumbprint}) bound to 0.0.0.0:{args[1]}: {bound}");
            }
            return 0;
        }
    }
}
