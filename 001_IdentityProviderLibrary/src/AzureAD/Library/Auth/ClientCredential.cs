/*
 * Gets an access token through the OAuth client credentials grant, using the token address
 * returned by EndpointDiscovery.GetTokenEndpoint for the given discovery endpoint, the client id
 * and secret, and the ".default" scope.
 */
using IdentityModel.Client;
using IdentityProviderLibrary.Messages;
using TokenResponse = IdentityProviderLibrary.Messages.TokenResponse;
using System.Net.Http;
using System.Threading.Tasks;

namespace AzureAD.Library.Auth
{
    internal class ClientCredential
    {
        internal async Task<TokenResponse> Auth(string discoveryEndpoint, string clientId, string clientSecret)
        {
            using (var client = new HttpClient())
            {
                var tokenResponse = await client.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
                {
                    Address = await EndpointDiscovery.GetTokenEndpoint(discoveryEndpoint).ConfigureAwait(false),
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                    Scope = ".default"
                }).ConfigureAwait(false);

                // Failures reach the caller as UnauthorizedAccessException carrying the server's
                // error description, not as a returned response.
                if (tokenResponse.IsError)
                {
                    throw new System.UnauthorizedAccessException(tokenResponse.ErrorDescription);
                }

                // Only AccessToken is copied; RefreshToken and IdentityToken keep their
                // empty-string defaults.
                return new TokenResponse
                {
                    AccessToken = tokenResponse.AccessToken
                };
            }
        }
    }
}
