/*
 * Runs IdProviderLibrary's sign-in flows against the OAuth service at standIn.BaseUrl: discovery,
 * client credentials, building the authorize URL, the authorization code flow through a local
 * listener, refresh, and the device code flow. Every call starts from standIn.DiscoveryEndpoint,
 * and the tokens that come back are checked with ValidateTokenAsync. Sharing the StandIn
 * collection with the directory tests gives one fixture and keeps these tests from running
 * alongside tests that rewrite its directory file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityProviderLibrary;
using IdentityProviderLibrary.Messages;
using Xunit;

namespace Security.Tests.IdentityProvider
{
    /// <summary>
    /// Sign-in jobs of IdProviderLibrary against the sign-in stand-in, the browser stand-in
    /// following the authorize URL.
    /// </summary>
    [Collection("StandIn")]
    public class SignInJobsTests
    {
        private const string AliceId = "a0000000-0000-0000-0000-000000000001";
        private readonly StandInFixture standIn;

        public SignInJobsTests(StandInFixture standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public async Task Discovery_GivesTheEndpoints()
        {
            // Discovery returns the token, authorize and device code endpoints, all under
            // BaseUrl/contoso/oauth2/v2.0.
            var response = await IdProviderLibrary.GetEndpointsWithDiscoveryAsync(standIn.DiscoveryEndpoint, null);

            Assert.False(response.IsError, response.ErrorMessage);
            Assert.Equal(standIn.BaseUrl + "/contoso/oauth2/v2.0/token", response.TokenEndpoint);
            Assert.Equal(standIn.BaseUrl + "/contoso/oauth2/v2.0/authorize", response.AuthorizeEndpoint);
            Assert.Equal(standIn.BaseUrl + "/contoso/oauth2/v2.0/devicecode", response.DeviceAuthorizationEndpoint);
        }

        [Fact]
        public async Task ClientCredential_GivesAnAppTokenForTheClient()
        {
            // The client credential grant has no refresh token, reported as an empty string; its
            // access token validates for the same client and names it in the appid claim.
            var token = await IdProviderLibrary.AuthWithClientCredentialAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, StandInFixture.ClientSecret, null);
            Assert.False(token.IsError, token.ErrorMessage);
            Assert.Equal(string.Empty, token.RefreshToken);

            var validated = await IdProviderLibrary.ValidateTokenAsync(StandInFixture.ClientId, token.AccessToken, null);
            Assert.False(validated.IsError, validated.ErrorMessage);
            Assert.Equal(StandInFixture.ClientId, validated.Claims["appid"]);
        }

        [Fact]
        public async Task AuthorizeUrl_CarriesPkceStateAndPrompt()
        {
            string redirect = "http://127.0.0.1:9/callback";
            // The prompt argument ends up lowercased as the last query parameter. State and
            // CodeVerifier are returned so the caller can match the redirect and later redeem the
            // code.
            var response = await IdProviderLibrary.GetAuthorizeUrlAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, redirect, "Login", null);

            Assert.False(response.IsError, response.ErrorMessage);
            Assert.StartsWith(standIn.BaseUrl + "/contoso/oauth2/v2.0/authorize?", response.AuthorizeUrl);
            Assert.Contains("code_challenge=", response.AuthorizeUrl);
            Assert.Contains("state=" + response.State, response.AuthorizeUrl);
            Assert.EndsWith("&prompt=login", response.AuthorizeUrl);
            Assert.False(string.IsNullOrEmpty(response.CodeVerifier));

            // With a null prompt the parameter is still appended, with an empty value.
            var noPrompt = await IdProviderLibrary.GetAuthorizeUrlAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, redirect, null, null);
            Assert.False(noPrompt.IsError, noPrompt.ErrorMessage);
            Assert.EndsWith("&prompt=", noPrompt.AuthorizeUrl);
        }

        [Fact]
        public async Task AuthorizationCode_SignsInThroughListenerAndBrowserThenRefreshes()
        {
            // FreePort picks a port for the local listener that receives the redirect;
            // GetAuthorizationCodeAsync returns the code together with the verifier and authorize
            // URL needed to redeem it.
            string listenerUrl = "http://127.0.0.1:" + StandInFixture.FreePort() + "/";
            var code = await IdProviderLibrary.GetAuthorizationCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, listenerUrl, 1, "select_account", null, null);
            Assert.False(code.IsError, code.ErrorMessage);
            Assert.False(string.IsNullOrEmpty(code.Code));

            // Redeeming takes the same verifier and authorize URL; the response names the user and
            // their roles, which are sorted before comparing.
            var login = await IdProviderLibrary.AuthWithAuthorizationCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, StandInFixture.ClientSecret, code.Code, code.CodeVerifier, code.AuthorizeUrl, null);
            Assert.False(login.IsError, login.ErrorMessage);
            Assert.Equal(AliceId, login.UserId);
            Assert.Equal("alice@contoso.test", login.UserName);
            Assert.Equal(new[] { "Admin", "Reader" }, login.Roles.OrderBy(r => r));

            // A code can be redeemed only once; a second attempt fails.
            var reused = await IdProviderLibrary.AuthWithAuthorizationCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, StandInFixture.ClientSecret, code.Code, code.CodeVerifier, code.AuthorizeUrl, null);
            Assert.True(reused.IsError);

            // Refreshing returns a new refresh token, so a caller has to keep the latest one,
            // along with an access token for the same user.
            var refreshed = await IdProviderLibrary.AuthWithRefreshTokenAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, StandInFixture.ClientSecret, login.RefreshToken, null);
            Assert.False(refreshed.IsError, refreshed.ErrorMessage);
            Assert.NotEqual(login.RefreshToken, refreshed.RefreshToken);
            Assert.Equal(AliceId, (await IdProviderLibrary.ValidateTokenAsync(StandInFixture.ClientId, refreshed.AccessToken, null)).Id);

            // A public client proves the code with its PKCE verifier alone, without a secret.
            var publicCode = await IdProviderLibrary.GetAuthorizationCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, listenerUrl, 1, null, null, null);
            var publicLogin = await IdProviderLibrary.AuthWithAuthorizationCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, null, publicCode.Code, publicCode.CodeVerifier, publicCode.AuthorizeUrl, null);
            Assert.False(publicLogin.IsError, publicLogin.ErrorMessage);
            Assert.Equal(AliceId, publicLogin.UserId);
        }

        /// <summary>
        /// Completes the device sign-in as a user would, by requesting the complete verification
        /// URL; the login hint picks Bob, whom the later assertions expect.
        /// </summary>
        private static async Task Approve(DeviceAuthResponse device)
        {
            using (var client = new HttpClient())
            {
                (await client.GetAsync(device.VerificationUriComplete + "&login_hint=bob@contoso.test")).EnsureSuccessStatusCode();
            }
        }

        [Fact]
        public async Task DeviceCode_IsPendingUntilApproved()
        {
            // The response gives a one-second polling interval, a message that includes the user
            // code, and the verification URI under BaseUrl.
            var device = await IdProviderLibrary.StartDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, "xx-nowhere", null);
            Assert.False(device.IsError, device.ErrorMessage);
            Assert.Equal(1, device.IntervalInSeconds);
            Assert.Contains(device.UserCode, device.Message);
            Assert.Equal(standIn.BaseUrl + "/contoso/device", device.VerificationUri);

            // Before approval a check reports AuthPending rather than a failure, so a caller keeps
            // polling.
            var pending = await IdProviderLibrary.CheckAuthWithDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, device.DeviceCode, null);
            Assert.Equal(ErrorCode.AuthPending, pending.ErrorCode);

            await Approve(device);
            // After approval the same device code yields Bob's sign-in with only the Reader role.
            var login = await IdProviderLibrary.CheckAuthWithDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, device.DeviceCode, null);
            Assert.False(login.IsError, login.ErrorMessage);
            Assert.Equal("a0000000-0000-0000-0000-000000000002", login.UserId);
            Assert.Equal("bob@contoso.test", login.UserName);
            Assert.Equal(new List<string> { "Reader" }, login.Roles);
        }

        [Fact]
        public async Task WaitDeviceCode_ReturnsOnceApprovedOrEndsWhenCancelled()
        {
            var device = await IdProviderLibrary.StartDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, "en-US", null);
            // Approval runs 1.5 seconds later while the wait polls at the returned interval.
            // Unwrap gives a task that completes when Approve itself does, so awaiting it below
            // surfaces any failure of the approval request.
            var approval = Task.Delay(1500).ContinueWith(_ => Approve(device)).Unwrap();
            var login = await IdProviderLibrary.WaitAuthWithDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, device.DeviceCode, device.IntervalInSeconds, null, null);
            await approval;
            Assert.False(login.IsError, login.ErrorMessage);
            Assert.Equal("bob@contoso.test", login.UserName);

            var unapproved = await IdProviderLibrary.StartDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, "en-US", null);
            // A code that is never approved keeps the wait polling until the token cancels after
            // 1.5 seconds; the result is AuthCanceled, not an exception.
            using (var cancel = new CancellationTokenSource(1500))
            {
                var cancelled = await IdProviderLibrary.WaitAuthWithDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, unapproved.DeviceCode, unapproved.IntervalInSeconds, cancel.Token, null);
                Assert.Equal(ErrorCode.AuthCanceled, cancelled.ErrorCode);
            }

            // A code the service refuses ends the wait with its error instead of polling on.
            using (var cancel = new CancellationTokenSource(5000))
            {
                // The 5 second token only bounds the test; an unknown device code has to end the
                // wait before then with AuthFailed, not AuthCanceled.
                var expired = await IdProviderLibrary.WaitAuthWithDeviceCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, "no-such-device-code", 1, cancel.Token, null);
                Assert.Equal(ErrorCode.AuthFailed, expired.ErrorCode);
            }
        }

        [Fact]
        public async Task Failures_GiveTheirErrorCodes()
        {
            // A wrong secret and an unknown client are both refused by the service and reported as
            // IdpError.
            var wrongSecret = await IdProviderLibrary.AuthWithClientCredentialAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, "wrong", null);
            Assert.Equal(ErrorCode.IdpError, wrongSecret.ErrorCode);

            var unknownClient = await IdProviderLibrary.StartDeviceCodeAsync(standIn.DiscoveryEndpoint, "no-such-client", "en-US", null);
            Assert.Equal(ErrorCode.IdpError, unknownClient.ErrorCode);

            // Discovery against a port with nothing listening cannot connect and reports
            // CommunicationFailed.
            string nowhere = "http://127.0.0.1:" + StandInFixture.FreePort() + "/contoso/v2.0/.well-known/openid-configuration";
            var unreachable = await IdProviderLibrary.GetEndpointsWithDiscoveryAsync(nowhere, null);
            Assert.Equal(ErrorCode.CommunicationFailed, unreachable.ErrorCode);

            // The value 31 for the fourth argument is rejected, so the call stops with
            // ParameterInvalid.
            var outOfRange = await IdProviderLibrary.GetAuthorizationCodeAsync(standIn.DiscoveryEndpoint, StandInFixture.ClientId, "http://127.0.0.1:9/", 31, null, null, null);
            Assert.Equal(ErrorCode.ParameterInvalid, outOfRange.ErrorCode);
        }
    }
}
