/*
 * Covers IdentityProviderLibrary calls that are tested with no server running: validation of
 * locally built JWTs, reading the code out of a redirect query, the field lists for user and group
 * queries, and argument and URL checks that fail early. MakeToken builds tokens with a fixed
 * issuer and three claims, and the validation test reads those claims back. The last test collects
 * log output through a LoggerInfo callback to check what the library reports on failure.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityProviderLibrary;
using IdentityProviderLibrary.Messages;
using Xunit;

namespace Security.Tests.IdentityProvider
{
    /// <summary>
    /// Jobs of IdentityProviderLibrary that need no server: token validation, code parsing,
    /// available fields and the argument checks every call starts with.
    /// </summary>
    public class OfflineJobsTests
    {
        /// <summary>
        /// No signing credentials are given, so the token is written unsigned; notBefore and
        /// expires set its lifetime window.
        /// </summary>
        private static string MakeToken(string audience, DateTime notBefore, DateTime expires)
        {
            var claims = new[]
            {
                new Claim("oid", "user-oid-1"),
                new Claim("preferred_username", "alice@contoso.test"),
                new Claim("roles", "Admin")
            };
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("https://issuer.test/", audience, claims, notBefore, expires));
        }

        [Fact]
        public async Task ValidateToken_ChecksLifetimeAndClientId()
        {
            var now = DateTime.UtcNow;

            // A token valid from five minutes ago until five minutes ahead and issued to the same
            // client id passes; oid becomes Id, preferred_username becomes Name, and other claims
            // such as roles are exposed through Claims.
            var valid = await IdProviderLibrary.ValidateTokenAsync("client-1", MakeToken("client-1", now.AddMinutes(-5), now.AddMinutes(5)), null);
            Assert.Equal(ErrorCode.Success, valid.ErrorCode);
            Assert.True(valid.IsValid);
            Assert.Equal("user-oid-1", valid.Id);
            Assert.Equal("alice@contoso.test", valid.Name);
            Assert.Equal("Admin", valid.Claims["roles"]);

            // A lifetime that ended five minutes ago yields TokenInvalid, with the code's name as
            // the ErrorMessage.
            var expired = await IdProviderLibrary.ValidateTokenAsync("client-1", MakeToken("client-1", now.AddMinutes(-10), now.AddMinutes(-5)), null);
            Assert.Equal(ErrorCode.TokenInvalid, expired.ErrorCode);
            Assert.Equal("TokenInvalid", expired.ErrorMessage);

            // An audience that differs from the expected client id is reported as IdpError, not
            // TokenInvalid.
            var otherClient = await IdProviderLibrary.ValidateTokenAsync("client-2", MakeToken("client-1", now.AddMinutes(-5), now.AddMinutes(5)), null);
            Assert.Equal(ErrorCode.IdpError, otherClient.ErrorCode);
        }

        [Fact]
        public void ParseAuthorizationCode_ReadsCodeOrReportsError()
        {
            // The input can be a path with a query or a bare query string; the code parameter is
            // taken from either.
            var code = IdProviderLibrary.ParseAuthorizationCode("/?code=abc123&state=xyz", null);
            Assert.False(code.IsError);
            Assert.Equal("abc123", code.Code);

            // An error parameter maps to Unauthorized, and Code is an empty string rather than
            // null.
            var denied = IdProviderLibrary.ParseAuthorizationCode("error=access_denied&error_description=AADSTS65004+declined", null);
            Assert.Equal(ErrorCode.Unauthorized, denied.ErrorCode);
            Assert.Equal(string.Empty, denied.Code);
        }

        [Fact]
        public async Task AvailableFields_ListEveryFieldWithDisplayName()
        {
            var users = await AzureAdLibrary.GetAvailableFieldsForUserAsync(null);
            var groups = await AzureAdLibrary.GetAvailableFieldsForGroupAsync(null);

            Assert.False(users.IsError);
            // Each field carries a display name for showing to users; groupTypes is not among the
            // user fields.
            Assert.Equal("User Principal Name", users.AvailableFields.Single(f => f.FieldName == "userPrincipalName").DisplayName);
            Assert.Contains(groups.AvailableFields, f => f.FieldName == "securityEnabled" && f.DisplayName == "Security Enabled");
            Assert.DoesNotContain(users.AvailableFields, f => f.FieldName == "groupTypes");
        }

        [Fact]
        public async Task ArgumentsAreCheckedBeforeAnyRequest()
        {
            var lines = new System.Collections.Generic.List<string>();
            // The callback records each entry as level followed by message, so the checks can look
            // for the Error entry and the result line.
            var logger = new LoggerInfo { LoggerCallback = (context, level, message) => lines.Add(level + " " + message) };

            // An empty clientId ends the call with ParameterInvalid and an Error entry naming the
            // parameter.
            var emptyClient = await IdProviderLibrary.AuthWithClientCredentialAsync("http://127.0.0.1:1/", "", "secret", logger);
            Assert.Equal(ErrorCode.ParameterInvalid, emptyClient.ErrorCode);
            Assert.Contains(lines, l => l.StartsWith("Error") && l.Contains("clientId parameter is null or empty"));

            // A string that is not a URL gives CommunicationFailed, and the library logs the
            // result as its number and name, here 2 - CommunicationFailed.
            var malformed = await IdProviderLibrary.GetEndpointsWithDiscoveryAsync("not a url", logger);
            Assert.Equal(ErrorCode.CommunicationFailed, malformed.ErrorCode);
            Assert.Contains(lines, l => l.Contains("GetEndpointsWithDiscoveryAsync returned: 2 - CommunicationFailed"));
        }
    }
}
