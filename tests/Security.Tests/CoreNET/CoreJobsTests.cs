/*
 * Exercises Core.NET helpers that need only .NET: a time-limited lazy Cache, certificate lookups
 * through CertificateMgr, GenericTestDataLoader reading JSON and XML from the Data folder beside
 * the test binaries, trace output from TraceClientHelpers and FunctionLogger, and the
 * MessageString extension. Two tests change process-wide or per-user state: the CurrentUser My
 * store and the global Trace.Listeners collection. Both undo the change in finally blocks, so a
 * failing assertion does not carry it into other tests. CapturingListener is internal so
 * WindowsHostJobsTests can reuse it to read trace output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Core.NET;
using Xunit;

namespace Security.Tests.CoreNET
{
    /// <summary>
    /// Plain target type for the loader; its Name and Count properties are what the JSON and XML
    /// data files are checked against.
    /// </summary>
    public class TestItem
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Core.NET jobs that run on .NET alone: cache, certificate store, test data loading, tracing
    /// and exception messages.
    /// </summary>
    public class CoreJobsTests
    {
        private static string DataFile(string name)
        {
            // Resolves data files against the test output folder, so the tests do not depend on
            // the working directory the runner starts in.
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        [Fact]
        public void Cache_LoadsLazilyAndReloadsAfterTimeoutOrInvalidate()
        {
            // The loader lambda increments its counter on every call, so the number in the
            // returned string shows how many times Cache ran it.
            int loads = 0;
            // A lifetime of 3600 keeps the first value for the whole test, so only Invalidate can
            // force a second load.
            var lasting = new Cache<string>(() => "value " + (++loads), 3600);
            // Construction loads nothing; the first GetData triggers the load and the second
            // reuses it, both giving value 1.
            Assert.Equal(0, loads);
            Assert.Equal("value 1", lasting.GetData());
            Assert.Equal("value 1", lasting.GetData());
            // Invalidate makes the next GetData reload even though the lifetime has not run out,
            // so it returns value 2.
            lasting.Invalidate();
            Assert.Equal("value 2", lasting.GetData());

            int shortLoads = 0;
            // With a lifetime of 0 any later read finds the value stale; sleeping 20 ms makes sure
            // time has moved on, so the second read runs the loader again and returns short 2.
            var shortLived = new Cache<string>(() => "short " + (++shortLoads), 0);
            shortLived.GetData();
            Thread.Sleep(20);
            Assert.Equal("short 2", shortLived.GetData());
            // A null loader is rejected when the Cache is built, not at the first read.
            Assert.Throws<ArgumentNullException>(() => new Cache<string>(null, 1));
        }

        [Fact]
        public void CertificateMgr_AddsAndFindsBySubjectAndThumbprint()
        {
            // A fresh GUID in the subject keeps this certificate apart from anything already in
            // the user's store, so the subject lookup can only find this one.
            string subject = "CN=CoreNetTest-" + Guid.NewGuid().ToString("N");
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The certificate is exported to PFX and loaded back with PersistKeySet and
                // Exportable, so its key is persisted along with it; the test then expects the
                // copy read from the store to report HasPrivateKey.
                using (var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                using (var cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx, "pw"), "pw", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet))
                {
                    try
                    {
                        Assert.True(CertificateMgr.AddCertificateToStore(cert, "My", StoreLocation.CurrentUser));

                        // Substring(3) drops the CN= prefix, so the lookup gets the bare common
                        // name, while the match is checked by thumbprint.
                        var bySubject = CertificateMgr.GetCertificateFromStoreBySubject(subject.Substring(3), StoreLocation.CurrentUser, "My");
                        Assert.Equal(cert.Thumbprint, bySubject.Thumbprint);
                        Assert.True(bySubject.HasPrivateKey);

                        var byThumbprint = CertificateMgr.GetCertificateFromStoreByThumbprint(cert.Thumbprint, StoreLocation.CurrentUser, "My");
                        Assert.Equal(subject, byThumbprint.Subject);

                        // An unknown subject yields null rather than an exception.
                        Assert.Null(CertificateMgr.GetCertificateFromStoreBySubject("NoSuchSubject-" + Guid.NewGuid(), StoreLocation.CurrentUser, "My"));
                    }
                    finally
                    {
                        // Removal runs in finally so the added certificate does not stay in the
                        // CurrentUser My store when an assertion fails.
                        using (var store = new X509Store("My", StoreLocation.CurrentUser))
                        {
                            store.Open(OpenFlags.ReadWrite);
                            store.Remove(cert);
                        }
                    }
                }
            }
        }

        [Fact]
        public void GenericTestDataLoader_ReadsJsonListSingleObjectAndXml()
        {
            var loader = new GenericTestDataLoader<TestItem>();

            // items.json holds a JSON array; the list keeps file order, which is checked through
            // the names and the second item's Count.
            var list = loader.LoadTestDataFromFile(DataFile("items.json")).ToList();
            Assert.Equal(new[] { "first", "second" }, list.Select(i => i.Name));
            Assert.Equal(2, list[1].Count);

            Assert.Equal("single", loader.LoadSingleTestDataFromFile(DataFile("item.json")).Name);
            Assert.Equal(7, loader.LoadXmlTestDataFromFile(DataFile("item.xml")).Count);

            // A missing file and a file holding a single object both give an empty list rather
            // than an exception.
            Assert.Empty(loader.LoadTestDataFromFile(DataFile("missing.json")));
            Assert.Empty(loader.LoadTestDataFromFile(DataFile("item.json")));
            // The single-object loader returns null when the file holds an array, and the XML
            // loader returns null for a null path.
            Assert.Null(loader.LoadSingleTestDataFromFile(DataFile("items.json")));
            Assert.Null(loader.LoadXmlTestDataFromFile(null));
        }

        /// <summary>
        /// Keeps only WriteLine calls and trace events; Write output is dropped. Trace events are
        /// stored as 'EventType: message', which is the form the tests search for. Every add locks
        /// Lines, and readers copy the list under the same lock, because trace calls can come from
        /// other threads.
        /// </summary>
        internal class CapturingListener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (Lines) { Lines.Add(message); } }
            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                lock (Lines) { Lines.Add(eventType + ": " + message); }
            }
        }

        /// <summary>
        /// Gives FunctionLogger a known method to frame; the test expects Enter and Exit lines at
        /// Information level around the Warning line, each tagged with the full type name and
        /// method name.
        /// </summary>
        private static void TracedMethod()
        {
            using (var fl = new FunctionLogger())
            {
                fl.Log(TraceLevel.Warning, () => "inside");
            }
        }

        [Fact]
        public void Trace_WritesByLevelAndFunctionLoggerFramesAMethod()
        {
            var listener = new CapturingListener();
            // Trace.Listeners is process-wide, so the listener is removed in finally and every
            // message carries a fresh GUID tag to tell this test's lines apart from other output.
            Trace.Listeners.Add(listener);
            try
            {
                string tag = Guid.NewGuid().ToString("N");
                TraceClientHelpers.LogError("error {0}", tag);
                TraceClientHelpers.LogVerbose("verbose " + tag);
                // A message logged at TraceLevel.Off must not be written at all.
                TraceClientHelpers.Log(TraceLevel.Off, "off " + tag);
                TracedMethod();

                List<string> lines;
                lock (listener.Lines) { lines = listener.Lines.ToList(); }
                // LogError reaches the listener as a trace event and so gets its Error prefix,
                // with the format argument filled in; LogVerbose arrives as a plain WriteLine
                // without a prefix.
                Assert.Contains("Error: error " + tag, lines);
                Assert.Contains("verbose " + tag, lines);
                Assert.DoesNotContain(lines, l => l.Contains("off " + tag));

                string name = typeof(CoreJobsTests).FullName + "." + nameof(TracedMethod);
                // IndexOf gives -1 for a missing line, so enter >= 0 together with the strict
                // ordering proves that all three lines exist, in Enter, inside, Exit order.
                int enter = lines.IndexOf("Information: [" + name + "] Enter.");
                int inside = lines.IndexOf("Warning: [" + name + "] inside");
                int exit = lines.IndexOf("Information: [" + name + "] Exit.");
                Assert.True(enter >= 0 && enter < inside && inside < exit);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void MessageString_JoinsInnerExceptions()
        {
            var ex = new InvalidOperationException("outer", new ArgumentException("inner"));
            // Each exception in the chain adds '### ' followed by its full type name, a colon and
            // its message, outer exception first, with nothing between the entries.
            Assert.Equal("### System.InvalidOperationException: outer### System.ArgumentException: inner", ex.MessageString());
        }
    }
}
