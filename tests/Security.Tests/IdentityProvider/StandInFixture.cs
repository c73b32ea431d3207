/*
 * A test fixture runs an outside server that stands in for the sign-in and Graph services, and
 * every test class in the "StandIn" collection shares it. The constructor finds the repository
 * root and copies the sample directory to a new temp file. It then starts the server on a loopback
 * port and polls the discovery document until the server answers. It also changes process-wide
 * environment variables, so this change affects everything else in the test process. Dispose stops
 * the server and removes the temp file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using IdentityProviderLibrary.Messages;
using Xunit;

namespace Security.Tests.IdentityProvider
{
    /// <summary>
    /// Starts the sign-in and Graph stand-in (stubs/AzureStandIn) on 127.0.0.1 over a copy of its
    /// sample directory, points the library's Graph address at it and puts the browser stand-in
    /// (stubs/xdg-open) on PATH.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public const string ClientId = "11111111-1111-1111-1111-111111111111";
        public const string ClientSecret = "example-secret";

        private readonly Process server;

        public string BaseUrl { get; }
        public string DiscoveryEndpoint { get; }
        public string DirectoryFile { get; }
        public string SampleDirectory { get; }

        public StandInFixture()
        {
            // Walks up from the test output folder until it reaches the folder that holds
            // Security.slnx, which is taken as the repository root.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Security.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string standIn = Path.Combine(root, "stubs", "AzureStandIn", "bin", configuration, "net10.0");

            SampleDirectory = File.ReadAllText(Path.Combine(standIn, "sample-directory.json"));
            // Each fixture gets its own copy with a random name, so changes the tests make never
            // reach the sample file.
            DirectoryFile = Path.Combine(Path.GetTempPath(), "standin-directory-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(DirectoryFile, SampleDirectory);

            BaseUrl = "http://127.0.0.1:" + FreePort();
            DiscoveryEndpoint = BaseUrl + "/contoso/v2.0/.well-known/openid-configuration";
            server = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(standIn, "AzureStandIn.dll"), "--urls", BaseUrl, "--data", DirectoryFile },
                UseShellExecute = false
            });

            Environment.SetEnvironmentVariable("GRAPH_API_URL", BaseUrl + "/");
            // Puts the stubs folder ahead of the rest of PATH, so its xdg-open is found before the
            // system one.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            using (var client = new HttpClient())
            {
                // Makes up to 100 tries with a 200 ms wait between them, which gives the server
                // about 20 seconds to start.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        // Calling .Result wraps a connection failure in an AggregateException,
                        // which the catch swallows while the server is still starting.
                        if (client.GetAsync(DiscoveryEndpoint).Result.StatusCode == HttpStatusCode.OK)
                            return;
                    }
                    catch (AggregateException)
                    {
                    }
                    Thread.Sleep(200);
                }
                throw new InvalidOperationException("The stand-in did not start at " + BaseUrl);
            }
        }

        public static int FreePort()
        {
            // Port 0 asks the operating system for any free loopback port, and the listener is
            // stopped so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>An app-only token from the stand-in, as a caller of the directory jobs gets one.</summary>
        public string AppToken()
        {
            TokenResponse token = IdentityProviderLibrary.IdProviderLibrary.AuthWithClientCredentialAsync(DiscoveryEndpoint, ClientId, ClientSecret, null).Result;
            Assert.False(token.IsError, token.ErrorMessage);
            return token.AccessToken;
        }

        public void Dispose()
        {
            // Kills the server before deleting the file, because the server was given that file's
            // path.
            server.Kill();
            server.Dispose();
            File.Delete(DirectoryFile);
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
