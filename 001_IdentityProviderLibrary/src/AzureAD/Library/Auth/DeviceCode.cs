/*
 * Runs the OAuth device authorization flow against endpoints found through a discovery document.
 * Start obtains a user code, a device code and a polling interval. The caller shows the code to
 * the user, then passes the device code and interval to WaitAuthWithDeviceCode. That method calls
 * CheckAuthWithDeviceCode repeatedly until the token endpoint issues tokens. A successful check
 * validates the access token to get the user's id and name and the identity token to get the
 * roles; failures surface as UnauthorizedAccessException, whose message the polling loop inspects.
 */
using AzureAD.Library.Helpers;
using IdentityModel.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityProviderLibrary.Messages;

namespace AzureAD.Library.Auth
{
    internal class DeviceCode
    {
        private readonly Logger Log;

        internal DeviceCode(Logger log)
        {
            Log = log;
        }

        internal async Task<DeviceAuthResponse> Start(string discoveryEndpoint, string clientId, string language)
        {
            using var client = new HttpClient();
            // The endpoint is looked up from the discovery document on every call, and the
            // language is sent as the mkt query parameter of the authorization request.
            string deviceAuthorizationEndpoint = await EndpointDiscovery.GetDeviceAuthorizationEndpoint(discoveryEndpoint).ConfigureAwait(false);
            var response = await client.RequestDeviceAuthorizationAsync(
                new DeviceAuthorizationRequest
                {
                    Address = $"{deviceAuthorizationEndpoint}?mkt={language}",
                    ClientId = clientId,
                    Scope = "email profile openid offline_access"
                }).ConfigureAwait(false);

            if (response.IsError)
            {
                // Here the human-readable description becomes the exception message, unlike in
                // CheckAuthWithDeviceCode.
                throw new UnauthorizedAccessException(response.ErrorDescription);
            }

            // The message is read from the raw JSON "message" property, and IntervalInSeconds is
            // the polling interval the caller later hands to WaitAuthWithDeviceCode.
            return new DeviceAuthResponse
            {
                VerificationUri = response.VerificationUri,
                VerificationUriComplete = response.VerificationUriComplete,
                Message = response.Json.TryGetString("message"),
                UserCode = response.UserCode,
                DeviceCode = response.DeviceCode,
                IntervalInSeconds = response.Interval
            };
        }

        internal async Task<LoginResponse> CheckAuthWithDeviceCode(string discoveryEndpoint, string clientId, string deviceCode)
        {
            using (var client = new HttpClient())
            {
                var response = await client.RequestDeviceTokenAsync(new DeviceTokenRequest
                {
                    Address = await EndpointDiscovery.GetTokenEndpoint(discoveryEndpoint).ConfigureAwait(false),
                    ClientId = clientId,
                    DeviceCode = deviceCode
                }).ConfigureAwait(false);

                if (response.IsError)
                {
                    // The bare error code, not its description, becomes the message, because
                    // WaitAuthWithDeviceCode compares it with "authorization_pending" and
                    // "slow_down" to decide whether to keep polling.
                    throw new UnauthorizedAccessException(response.Error);
                }

                // The access token yields the user's id and name; the roles come from a second
                // validation, this time of the identity token.
                var user = await new ValidateToken().Validate(clientId, response.AccessToken).ConfigureAwait(false);

                var loginResponse = new LoginResponse
                {
                    AccessToken = response.AccessToken,
                    RefreshToken = response.RefreshToken,
                    IdentityToken = response.IdentityToken,
                    UserId = user.Id,
                    UserName = user.Name
                };

                loginResponse.Roles = await GetRoles(clientId, response.IdentityToken);

                return loginResponse;
            }
        }

        internal async Task<LoginResponse> WaitAuthWithDeviceCode(string discoveryEndpoint, string clientId, string deviceCode, int intervalInSeconds, CancellationToken cancellationToken)
        {
            // A pending approval (authorization_pending or slow_down) is retried after the
            // interval. For example, 5 seconds gives a 5000 ms delay. Any other failure, such as a
            // denied or expired code, ends the loop, and so does cancellation, which is checked
            // between attempts.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The first attempt that returns tokens ends the wait.
                    return await CheckAuthWithDeviceCode(discoveryEndpoint, clientId, deviceCode).ConfigureAwait(false);
                }
                catch (UnauthorizedAccessException ex) when (ex.Message == "authorization_pending" || ex.Message == "slow_down")
                {
                    await Task.Delay(intervalInSeconds * 1000).ConfigureAwait(false);
                }
            }

            throw new TaskCanceledException("Waiting for authentication result has been cancelled.");
        }

        private async Task<List<string>> GetRoles(string clientId, string token)
        {
            try
            {
                var validateTokenResponse = await new ValidateToken().Validate(clientId, token).ConfigureAwait(false);
                // The roles claim is treated as one comma-separated string, so "Admin,Reader"
                // becomes two entries.
                return validateTokenResponse?.Claims["roles"]?.Split(',').ToList();
            }
            catch
            {
                // Any failure while validating the token or reading the claim yields an empty
                // list, so a login never fails because of roles.
                return new List<string>();
            }
        }
    }
}
