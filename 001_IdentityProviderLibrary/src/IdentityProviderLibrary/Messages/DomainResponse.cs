using System.Collections.Generic;

namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// DomainResponse
    /// </summary>
    public class DomainResponse : ApiResponse
    {
        /// <summary>
        /// プライマリドメイン
        /// </summary>
        public string PrimaryDomainName { get; set; } = string.Empty;

        /// <summary>
        /// 追加ドメイン
        /// </summary>
        public List<string> AdditionalDomains { get; set; } = new List<string>();
    }
}
