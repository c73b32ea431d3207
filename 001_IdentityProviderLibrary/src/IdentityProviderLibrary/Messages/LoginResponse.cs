using System.Collections.Generic;

namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// LoginResponse
    /// </summary>
    public class LoginResponse : TokenResponse
    {
        /// <summary>
        /// ユーザーのオブジェクト ID などの ID 
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// ユーザー名
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// ユーザーの所属する IdP 側のロール
        /// </summary>
        public List<string> Roles { get; set; } = new List<string>();
    }
}
