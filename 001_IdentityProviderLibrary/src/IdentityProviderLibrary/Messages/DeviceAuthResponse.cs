namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// DeviceAuthResponse
    /// </summary>
    public class DeviceAuthResponse : ApiResponse
    {
        /// <summary>
        /// デバイスコード
        /// </summary>
        public string DeviceCode { get; set; } = string.Empty;

        /// <summary>
        /// ユーザーコード
        /// </summary>
        public string UserCode { get; set; } = string.Empty;

        /// <summary>
        /// VerificationUri
        /// </summary>
        public string VerificationUri { get; set; } = string.Empty;

        /// <summary>
        /// VerificationUriComplete
        /// </summary>
        public string VerificationUriComplete { get; set; } = string.Empty;

        /// <summary>
        /// メッセージ
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 間隔（秒）
        /// </summary>
        public int IntervalInSeconds { get; set; }
    }
}
