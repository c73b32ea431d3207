namespace Core.NET
{
    /// <summary>
    /// General Windows error constants, according to
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/ms681384(v=vs.85).aspx
    /// </summary>
    public class SystemErrorCodes
    {
        /// <summary>
        /// The operation completed successfully.
        /// </summary>
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// The handle is invalid.
        /// </summary>
        public const int ERROR_INVALID_HANDLE = 6;

        /// <summary>
        /// The data area passed to a system call is too small.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
    }
}
