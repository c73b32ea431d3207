/*
 * Redeems a refresh token at the token endpoint found through EndpointDiscovery, and returns the
 * new access, refresh and identity tokens. An error reply becomes UnauthorizedAccessException
 * carrying the endpoint's error description.
 */
using IdentityModel.Client;
using IdentityProviderLibrary.Messages;
using TokenResponse = IdentityProviderLibrary.Messages.TokenResponse;

using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace AzureAD.Library.Auth
{
    internal class RefreshToken
    {
        internal async Task<TokenResponse> Auth(string discoveryEndpoint, string clientId, string clientSecret, string refreshToken)
        {
            using (var client = new HttpClient())
            {
                // The token endpoint is looked up through the shared discovery cache before the
                // request is sent, and the client secret travels with the request.
                var response = await client.RequestRefreshTokenAsync(new RefreshTokenRequest
                {
                    Address = await EndpointDiscovery.GetTokenEndpoint(discoveryEndpoint).ConfigureAwait(false),
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                    RefreshToken = refreshToken
                }).ConfigureAwait(false);

                if (response.IsError)
                {
                    throw new UnauthorizedAccessException(response.ErrorDescription);
                }

                // Only these three tokens are copied; expiry and the other fields of the reply are
                // not passed on.
                return new TokenResponse
                {
                    AccessToken = response.AccessToken,
                    RefreshToken = response.RefreshToken,
                    IdentityToken = response.IdentityToken
                };
            }
        }
    }
}
