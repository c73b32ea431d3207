namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// Field
    /// </summary>
    public class Field
    {
        /// <summary>
        /// フィールド名
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// 表示名
        /// </summary>
        public string DisplayName { get; set; }
    }
}
