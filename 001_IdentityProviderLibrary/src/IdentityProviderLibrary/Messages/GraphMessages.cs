namespace IdentityProviderLibrary.Messages
{
    /// <summary>
    ///     Collection of error code.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        ///     Success - no error.
        /// </summary>
        Success = 0,

        /// <summary>
        ///     General Unexpected Error.
        /// </summary>
        Other,

        /// <summary>
        ///     Network error.
        /// </summary>
        CommunicationFailed,

        /// <summary>
        ///     Incoherent parameters.
        /// </summary>
        ParameterInvalid,

        /// <summary>
        ///     All errors linked with Client.
        /// </summary>
        IdpError,

        /// <summary>
        ///     Permission error returned by cloud provider.
        /// </summary>
        Unauthorized,

        /// <summary>
        ///     Not found by cloud provider.
        /// </summary>
        NotFound,

        /// <summary>
        ///     Authorization error.
        /// </summary>
        AuthFailed,

        /// <summary>
        ///     Network connectivity issue or maximum retries attempted.
        /// </summary>
        AuthTimeout,

            
        /// <summary>
        ///     An invalid token has been provided.
        /// </summary>
        TokenInvalid,
            
        /// <summary>
        ///     The authorization is still pending.
        /// </summary>
        AuthPending,
            
        /// <summary>
        ///     The polling process has been cancelled.
        /// </summary>
        AuthCanceled

    }

    /// <summary>
    /// Numeric values are written into the "type" attribute, so changing them alters the output.
    /// </summary>
    public enum ObjectType
    {
        /// <summary>
        /// Undefined makes GetId try a user first, then a group.
        /// </summary>
        Undefined = 0,
        User = 1,
        Group = 2
    }
    
    /// <summary>
    /// Values match the "operation" number emitted by ListObjectDelta.
    /// </summary>
    public enum DeltaQueryOperation
    {
        AddedOrUpdated = 0,
        Deleted = 1      
    }    

}
