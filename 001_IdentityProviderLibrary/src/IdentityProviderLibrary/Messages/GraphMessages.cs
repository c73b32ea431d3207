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
        UnexpectedError,

        /// <summary>
        ///     Network error.
        /// </summary>
        NetworkError,

        /// <summary>
        ///     Incoherent parameters.
        /// </summary>
        ParameterError,

        /// <summary>
        ///     All errors linked with Client.
        /// </summary>
        ClientError,

        /// <summary>
        ///     Permission error returned by cloud provider.
        /// </summary>
        PermissionError,

        /// <summary>
        ///     Not found by cloud provider.
        /// </summary>
        NotFound,

        /// <summary>
        ///     Authorization error.
        /// </summary>
        AuthorizationError,

        /// <summary>
        ///     Network connectivity issue or maximum retries attempted.
        /// </summary>
        Timeout,

            
        /// <summary>
        ///     An invalid token has been provided.
        /// </summary>
        TokenError,
            
        /// <summary>
        ///     The authorization is still pending.
        /// </summary>
        AuthorizationPending,
            
        /// <summary>
        ///     The polling process has been cancelled.
        /// </summary>
        Canceled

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
