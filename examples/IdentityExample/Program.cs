/*
 * Signs a user in from the command line and then uses the token. With "device" as the fourth
 * argument it starts the device code flow, prints the instructions and waits for approval.
 * Otherwise it finds a free loopback port for the redirect URL and runs the authorization code
 * flow, redeeming the code with the verifier from the same response. Either way the
 * LoginResponse's access token and user id then query the user's parent groups. Each failed step
 * exits through Fail with 1, and a short argument list exits with 2.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using IdentityProviderLibrary;
using IdentityProviderLibrary.Messages;

namespace IdentityExample
{
    /// <summary>
    /// Uses IdentityProviderLibrary as a caller would: signs in with the authorization code flow
    /// (the system browser) or the device code flow, prints the user and every log line the library
    /// sends, then asks the directory for the user's parent groups with the token it got.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: IdentityExample <discoveryEndpoint> <clientId> <clientSecret> [code|device]");
                return 2;
            }
            string discovery = args[0], clientId = args[1], secret = args[2];
            // Every log line the library passes to the callback is printed, prefixed with the
            // context it passes.
            var logger = new LoggerInfo
            {
                Context = "example",
                LoggerCallback = (context, level, message) => Console.WriteLine($"[{context}] {level}: {message}")
            };

            LoginResponse login;
            // A fourth argument other than "device", or none at all, selects the authorization
            // code flow.
            if (args.Length > 3 && args[3] == "device")
            {
                DeviceAuthResponse device = await IdProviderLibrary.StartDeviceCodeAsync(discovery, clientId, "en-US", logger);
                if (device.IsError)
                    return Fail(device);
                Console.WriteLine(device.Message);
                // The device code and polling interval from the start response are passed back for
                // the wait.
                login = await IdProviderLibrary.WaitAuthWithDeviceCodeAsync(discovery, clientId, device.DeviceCode, device.IntervalInSeconds, null, logger);
            }
            else
            {
                // Port 0 lets the OS choose a free loopback port. The listener is stopped at once
                // so the port is open again when the library uses listenerUrl as the redirect
                // address.
                var port = new TcpListener(System.Net.IPAddress.Loopback, 0);
                port.Start();
                string listenerUrl = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
                port.Stop();
                CodeResponse code = await IdProviderLibrary.GetAuthorizationCodeAsync(discovery, clientId, listenerUrl, 5, "select_account", null, logger);
                if (code.IsError)
                    return Fail(code);
                // The code and its verifier from this run are passed back together. A verifier
                // from another run would not match the challenge the code was issued under.
                login = await IdProviderLibrary.AuthWithAuthorizationCodeAsync(discovery, clientId, secret, code.Code, code.CodeVerifier, code.AuthorizeUrl, logger);
            }
            if (login.IsError)
                return Fail(login);
            Console.WriteLine($"Signed in: {login.UserName} ({login.UserId}), roles: {string.Join(", ", login.Roles)}");

            ParentGroupResponse parents = await AzureAdLibrary.GetParentGroupsForIdAsync(login.AccessToken, login.UserId, true, logger);
            if (parents.IsError)
                return Fail(parents);
            // ParentGroups is a dictionary, and only its values are printed.
            Console.WriteLine($"Member of: {string.Join(", ", parents.ParentGroups.Values)}");
            return 0;
        }

        /// <summary>
        /// This is the shared exit for the four error checks. It prints the response's error
        /// message and returns 1, which Main returns as the exit code.
        /// </summary>
        private static int Fail(ApiResponse response)
        {
            Console.WriteLine($"Failed: {response.ErrorMessage}");
            return 1;
        }
    }
}
