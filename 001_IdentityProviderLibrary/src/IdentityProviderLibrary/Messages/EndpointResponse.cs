/*
 * Holds discovered endpoint addresses; each starts empty rather than null.
 */
namespace IdentityProviderLibrary.Messages
{
    public class EndpointResponse:ApiResponse
    {
        public string TokenEndpoint { get; set; } = string.Empty;
        public string AuthorizeEndpoint { get; set; } = string.Empty;
        public string DeviceAuthorizationEndpoint { get; set; } = string.Empty;
    }
}
