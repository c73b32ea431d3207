using System;

namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    /// LoggerInfo
    /// </summary>
    public class LoggerInfo
    {
        /// <summary>
        /// Context
        /// </summary>
        public Object Context { get; set; }

        /// <summary>
        /// LoggerCallback
        /// </summary>
        public IdProviderLibrary.LoggerCallback LoggerCallback { get; set; }
    }
}
