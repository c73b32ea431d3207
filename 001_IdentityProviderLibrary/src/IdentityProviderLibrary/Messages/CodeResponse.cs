namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// CodeResponse
    /// </summary>
    public class CodeResponse : AuthorizeUrlResponse
    {
        /// <summary>
        /// 認可コード
        /// </summary>
        public string Code { get; set; } = string.Empty;
    }
}
