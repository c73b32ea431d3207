/*
 * Checks Core.NET parts that read resources from a Windows DLL and bind certificates to ports,
 * using branding.dll from the test output folder. Branding holds static state across calls, so the
 * fallback assertions only work before any successful Initialize in the process. ResourceLibrary
 * is tested per instance and disposed at the end. The port binding test reads trace output through
 * CoreJobsTests.CapturingListener to tell a call that leaves a binding alone from one that changes
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Core.NET;
using Xunit;

namespace Security.Tests.CoreNET
{
    /// <summary>
    /// Core.NET jobs that call Windows DLLs, run here over the stand-ins in stubs/win32, against a
    /// resource DLL built from Data/branding/branding.rc.
    /// </summary>
    public class WindowsHostJobsTests
    {
        /// <summary>
        /// Path of the resource DLL that both the Branding and the ResourceLibrary tests load.
        /// </summary>
        private static readonly string BrandingDll = Path.Combine(AppContext.BaseDirectory, "branding.dll");

        private static byte[] BrandingFile(string name)
        {
            // Reads a source file from Data/branding, so the logos and icon taken from the DLL can
            // be compared with it byte for byte.
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "branding", name));
        }

        [Fact]
        public void Branding_FallsBackWithoutDllAndReadsEveryValueFromIt()
        {
            // Branding is static: the fallback is seen only before any DLL has loaded.
            Branding.Initialize(Path.Combine(AppContext.BaseDirectory, "no-such.dll"));
            // With no DLL loaded every value falls back: product type SelrebexOffice, no feature
            // bits, EMPTY for names and null for logos.
            Assert.Equal(Branding.eProductType.SelrebexOffice, Branding.ProductType);
            Assert.Equal(0u, Branding.SupportedFeatures);
            Assert.False(Branding.IsGuestAcctFeatureSupported());
            Assert.Equal("EMPTY", Branding.ProductName);
            Assert.Equal("EMPTY", Branding.CompanyNameForRegistry);
            Assert.Null(Branding.CompanyLogo);

            // Loading the real DLL replaces every fallback value, including the feature flag that
            // IsGuestAcctFeatureSupported reads.
            Branding.Initialize(BrandingDll);
            Assert.Equal(Branding.eProductType.ObrefenSecureAccess, Branding.ProductType);
            Assert.Equal(1u, Branding.SupportedFeatures);
            Assert.True(Branding.IsGuestAcctFeatureSupported());
            Assert.Equal("TestCoReg", Branding.CompanyNameForRegistry);
            Assert.Equal("TestCoFolder", Branding.CompanyNameForFolder);
            Assert.Equal("Test Company", Branding.CompanyNameForDisplay);
            Assert.Equal("Test Product", Branding.ProductName);
            Assert.Equal("Test Product Long Name", Branding.ProductLongNameLine1);
            // The second long-name line contains accented letters, so this checks that non-ASCII
            // text comes back intact.
            Assert.Equal("Second Line \u00e9t\u00e9", Branding.ProductLongNameLine2);
            Assert.Equal("Copyright (c) Test Company", Branding.CopyrightText);
            // Binary resources must match their source files exactly.
            Assert.Equal(BrandingFile("company.png"), Branding.CompanyLogo);
            Assert.Equal(BrandingFile("product.png"), Branding.ProductLogo);
            Assert.Equal(BrandingFile("favicon.ico"), Branding.FavIcon);
        }

        [Fact]
        public void ResourceLibrary_ReadsByNameAndMissesCleanly()
        {
            using (var lib = new ResourceLibrary())
            {
                // Load returns false for a file that is not a loadable module, and lookups then
                // answer with null instead of throwing.
                Assert.False(lib.Load(Path.Combine(AppContext.BaseDirectory, "Data", "item.json")));
                Assert.Null(lib.GetStringResource(105));

                Assert.True(lib.Load(BrandingDll));
                // Named resources are found without regard to case, so BrandNote and brandnote
                // return the same data.
                Assert.Equal("named resource", Encoding.ASCII.GetString(lib.GetRawResource("BrandNote", ResourceLibrary.ResourceType.RT_RCDATA)));
                Assert.Equal("named resource", Encoding.ASCII.GetString(lib.GetRawResource("brandnote", ResourceLibrary.ResourceType.RT_RCDATA)));
                // The resource type is part of the lookup: the same name under RT_HTML is not
                // found.
                Assert.Null(lib.GetRawResource("BrandNote", ResourceLibrary.ResourceType.RT_HTML));
                // Absent ids give null too, both for raw resources looked up by number and for
                // string table entries.
                Assert.Null(lib.GetRawResource(101, ResourceLibrary.ResourceType.RT_RCDATA));
                Assert.Null(lib.GetStringResource(106));
                Assert.Null(lib.GetStringResource(4000));
                Assert.Equal("Test Company", lib.GetStringResource(227));
            }
        }

        /// <summary>
        /// Creates a throwaway self-signed certificate only to get a distinct thumbprint; the
        /// certificate and key are disposed before the bind calls, which receive only the
        /// thumbprint string.
        /// </summary>
        private static string NewThumbprint()
        {
            using (var key = RSA.Create(2048))
            using (var cert = new CertificateRequest("CN=BindTest", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                       .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
            {
                return cert.Thumbprint;
            }
        }

        [Fact]
        public void BindCertificateToPort_BindsLeavesEqualAloneAndReplacesOther()
        {
            // Text that BindCertificateToPort traces when the port already carries the requested
            // binding; counting its occurrences tells a skipped call from one that changed the
            // binding.
            const string alreadyBound = "Certificate already properly bound, nothing to do.";
            var listener = new CoreJobsTests.CapturingListener();
            Trace.Listeners.Add(listener);
            try
            {
                Guid appId = Guid.NewGuid();
                string first = NewThumbprint(), second = NewThumbprint();
                // Counts under the listener's lock, the same lock CapturingListener takes when it
                // adds lines.
                int Count() { lock (listener.Lines) { return listener.Lines.Count(l => l.Contains(alreadyBound)); } }

                // The first bind on port 44301 creates the binding without the message; repeating
                // it with the same thumbprint logs the message once.
                Assert.True(HttpApi.BindCertificateToPort(first, "My", 44301, appId));
                Assert.Equal(0, Count());
                Assert.True(HttpApi.BindCertificateToPort(first, "My", 44301, appId));
                Assert.Equal(1, Count());

                // Switching to another thumbprint replaces the binding without the message, and
                // repeating that call logs it a second time; every call returns true either way.
                Assert.True(HttpApi.BindCertificateToPort(second, "My", 44301, appId));
                Assert.Equal(1, Count());
                Assert.True(HttpApi.BindCertificateToPort(second, "My", 44301, appId));
                Assert.Equal(2, Count());
            }
            finally
            {
                // The listener is process-wide, so it is removed even when an assertion fails.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
