/*
 * Checks a JWT's validity window and that it was issued for the given client. It then returns the
 * token's claims together with the user's oid and a display name. Lifetime is checked first and
 * the client ID second, and each check throws its own SecurityToken exception. The result is
 * wrapped in an already completed Task.
 */
using IdentityProviderLibrary.Messages;

using Microsoft.IdentityModel.Tokens;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace AzureAD.Library.Auth
{
    internal class ValidateToken
    {
        internal Task<ValidateTokenResponse> Validate(string clientId, string token)
        {
            // The constructor throws if the string is not a well-formed JWT.
            var parsedToken = new JwtSecurityToken(token);
            var claims = GetClaims(parsedToken);

            CheckLifeTime(parsedToken);
            CheckClientId(clientId, claims);

            // claims["oid"] throws KeyNotFoundException when the token has no oid claim.
            return Task.FromResult(new ValidateTokenResponse
            {
                IsValid = true,
                Id = claims["oid"],
                Name = GetName(claims),
                Claims = claims
            });
        }

        private static Dictionary<string, string> GetClaims(JwtSecurityToken jwtToken)
        {
            var claims = new NameValueCollection();
            jwtToken.Claims.ToList().ForEach(item => claims.Add(item.Type, item.Value));
            // NameValueCollection joins repeated claim types with commas, so two roles claims "a"
            // and "b" become the single entry "a,b".
            return claims.Cast<string>().ToDictionary(k => k, v => claims[v]);
        }

        private static string GetName(IReadOnlyDictionary<string, string> claims)
        {
            // unique_name is preferred, preferred_username comes next, and an empty string is used
            // when neither claim exists.
            if (!claims.ContainsKey("unique_name"))
            {
                return !claims.ContainsKey("preferred_username") ? string.Empty : claims["preferred_username"];
            }
            return claims["unique_name"];
        }

        private static void CheckLifeTime(JwtSecurityToken jwtToken)
        {
            // Both bounds are compared against the current UTC time, with no extra tolerance.
            if (jwtToken.ValidFrom > DateTime.UtcNow || jwtToken.ValidTo < DateTime.UtcNow)
            {
                throw new SecurityTokenInvalidLifetimeException(string.Format("Invalid lifetime {0}-{1}", jwtToken.ValidFrom, jwtToken.ValidTo));
            }
        }

        private static void CheckClientId(string clientId, Dictionary<string, string> claims)
        {
            // When appid is present it is compared instead of aud; if the token has neither claim,
            // the aud lookup throws KeyNotFoundException.
            if (claims.ContainsKey("appid"))
            {
                if (claims["appid"] != clientId)
                {
                    throw new SecurityTokenInvalidAudienceException("Invalid client ID " + clientId);
                }
            }
            else if (claims["aud"] != clientId)
            {
                throw new SecurityTokenInvalidAudienceException("Invalid client ID " + clientId);
            }
        }
    }
}
