namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// AuthorizeUrlResponse
    /// </summary>
    public class AuthorizeUrlResponse : ApiResponse
    {
        /// <summary>
        /// 認可URL
        /// </summary>
        public string AuthorizeUrl { get; set; } = string.Empty;

        /// <summary>
        /// CodeVerifier
        /// </summary>
        public string CodeVerifier { get; set; } = string.Empty;

        /// <summary>
        /// State
        /// </summary>
        public string State { get; set; } = string.Empty;
    }
}
