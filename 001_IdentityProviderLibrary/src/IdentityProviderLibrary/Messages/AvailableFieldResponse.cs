using System.Collections.Generic;

namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// AvailableFieldResponse
    /// </summary>
    public class AvailableFieldResponse : ApiResponse
    {
        /// <summary>
        ///  利用できるフィールド
        /// </summary>
        public List<Field> AvailableFields { get; set; }
    }
}
