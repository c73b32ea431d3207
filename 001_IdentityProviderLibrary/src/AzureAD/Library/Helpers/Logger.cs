/*
 * Wraps an optional callback and context taken from LoggerInfo. Each log method prefixes the
 * message with the calling member's name, which the compiler supplies, and forwards it with a
 * level. With no LoggerInfo or no callback, every call does nothing.
 */
using static IdentityProviderLibrary.IdProviderLibrary;
using IdentityProviderLibrary.Messages;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AzureAD.Library.Helpers
{
    public class Logger
    {
        /// <summary>
        /// The callback receives these levels, with numeric values 1 to 3.
        /// </summary>
        public enum LogLevel
        {
            Information = 1,
            Warning = 2,
            Error = 3
        }

        private readonly LoggerCallback Function;
        private readonly object Context;

        /// <summary>
        /// A null LoggerInfo is accepted and leaves both fields null.
        /// </summary>
        private Logger(LoggerInfo logger)
        {
            Function = logger?.LoggerCallback;
            Context = logger?.Context;
        }

        internal static Logger CreateLogger(LoggerInfo logger)
        {
            return new Logger(logger);
        }

        internal void LogInformation(string message, [CallerMemberName] string memberName = "")
        {
            Function?.Invoke(Context, LogLevel.Information, memberName + ": " + message);
        }

        internal void LogWarning(string message, [CallerMemberName] string memberName = "")
        {
            Function?.Invoke(Context, LogLevel.Warning, memberName + ": " + message);
        }

        internal void LogError(string message, [CallerMemberName] string memberName = "")
        {
            Function?.Invoke(Context, LogLevel.Error, memberName + ": " + message);
        }

        internal void LogException(Exception exception, [CallerMemberName] string memberName = "")
        {
            Function?.Invoke(Context, LogLevel.Error, $"{memberName}: {exception}");
        }

        /// <summary>
        /// The level is Error when IsError is set and Information otherwise; the error code is
        /// written as its integer value.
        /// </summary>
        internal void LogReturnCode(ApiResponse response, [CallerMemberName] string memberName = "")
        {
            var returnedCode = $"returned: {(int)response.ErrorCode} - {response.ErrorMessage}";

            Function?.Invoke(Context, response.IsError ? LogLevel.Error : LogLevel.Information, memberName + " " + returnedCode);
        }

        /// <summary>
        /// Calls to this method, including the evaluation of their arguments, are compiled only
        /// into DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        internal void LogTokensOnlyDebugMode(TokenResponse response)
        {
            // Its own name is passed explicitly, so the prefix names this method rather than its
            // caller.
            LogInformation("AccessToken (debug only): " + response.AccessToken, nameof(LogTokensOnlyDebugMode));
            LogInformation("RefreshToken (debug only): " + response.RefreshToken, nameof(LogTokensOnlyDebugMode));
            LogInformation("IdentityToken (debug only): " + response.IdentityToken, nameof(LogTokensOnlyDebugMode));
        }
    }
}
