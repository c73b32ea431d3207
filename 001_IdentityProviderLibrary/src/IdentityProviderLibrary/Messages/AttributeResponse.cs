using System.Collections.Generic;

namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// AttributeResponse
    /// </summary>
    public class AttributeResponse : ApiResponse
    {
        /// <summary>
        /// Id
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// ユーザーの属性値
        /// </summary>
        public Dictionary<string, object> Attributes { get; set; }
    }
}
