/*
 * Holds the token strings returned to callers; each starts empty rather than null.
 */
namespace IdentityProviderLibrary.Messages
{
    public class TokenResponse: ApiResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public string IdentityToken { get; set; } = string.Empty;
    }
}
