/*
 * Writes messages to System.Diagnostics.Trace by level. Overloads take a plain string, a format
 * string with arguments, a delegate that builds the message, or an exception, and the LogVerbose,
 * LogInfo, LogWarn and LogError shortcuts fix the level. Every overload ends in the plain-string
 * Log, which picks the Trace method.
 */
using System;
using System.Diagnostics;

namespace Core.NET
{
    public static class TraceClientHelpers
    {
        public static void Log(TraceLevel logLevel, string message)
        {
            // TraceLevel.Off, or any value not listed, writes nothing.
            switch (logLevel)
            {
                case TraceLevel.Warning:
                    Trace.TraceWarning(message);
                    break;
                case TraceLevel.Error:
                    Trace.TraceError(message);
                    break;
                case TraceLevel.Info:
                    Trace.TraceInformation(message);
                    break;
                case TraceLevel.Verbose:
                    // Verbose messages go out through WriteLine without a level tag.
                    Trace.WriteLine(message);
                    break;
                default:
                    break;
            }
        }

        public static void Log(TraceLevel logLevel, string message, params object[] values)
        {
            // message is a composite format string: "[{0}] Enter." with the value "A.B" gives
            // "[A.B] Enter.".
            Log(logLevel, string.Format(message, values));
        }

        public static void Log(TraceLevel logLevel, Func<string> logFunc)
        {
            // The delegate runs on every call, even when the level is Off and nothing is written.
            Log(logLevel, logFunc.Invoke());
        }

        public static Exception Log(TraceLevel logLevel, Exception ex)
        {
            // Writes the full ex.ToString() between line breaks and returns the same exception, so
            // a caller can log and throw in one expression.
            Log(logLevel, string.Format("Exception:" + Environment.NewLine + "{0}" + Environment.NewLine, ex.ToString()));
            return ex;
        }

        public static void LogVerbose(Func<string> logFunc)
        {
            Log(TraceLevel.Verbose, logFunc);
        }
        public static void LogVerbose(string Message)
        {
            Log(TraceLevel.Verbose, Message);
        }

        public static void LogVerbose(string Format, params object[] Values)
        {
            Log(TraceLevel.Verbose, Format, Values);
        }

        public static void LogInfo(Func<string> logFunc)
        {
            Log(TraceLevel.Info, logFunc);
        }
        public static void LogInfo(string Message)
        {
            Log(TraceLevel.Info, Message);
        }

        public static void LogInfo(string Format, params object[] Values)
        {
            Log(TraceLevel.Info, Format, Values);
        }
                
        public static void LogWarn(Func<string> logFunc)
        {
            Log(TraceLevel.Warning, logFunc);
        }
        public static void LogWarn(string Message)
        {
            Log(TraceLevel.Warning, Message);
        }

        public static void LogWarn(string Format, params object[] Values)
        {
            Log(TraceLevel.Warning, Format, Values);
        }

        public static void LogError(Func<string> logFunc)
        {
            Log(TraceLevel.Error, logFunc);
        }
        public static void LogError(string Message)
        {
            Log(TraceLevel.Error, Message);
        }

        public static void LogError(string Format, params object[] Values)
        {
            Log(TraceLevel.Error, Format, Values);
        }

        public static Exception LogException(Exception ex)
        {
            return Log(TraceLevel.Error, ex);
        }
    }
}
