/*
 * Logs entry to a method when it is created and exit when it is disposed, so it is meant to wrap a
 * method body in a using block. Every message is prefixed with the declaring type and name of the
 * method that built it. Dispose logs the exit once however often it is called.
 */
using System;
using System.Diagnostics;

namespace Core.NET
{
    public class FunctionLogger : IDisposable
    {
        public FunctionLogger()
        {
            // Frame 1 is the caller of this constructor, so the recorded name is the method that
            // created the logger.
            StackFrame frame = new StackFrame(1);
            FunctionName = frame.GetMethod().DeclaringType.FullName + "." + frame.GetMethod().Name;
            Disposed = false;
            LogFuncEnter();
        }

        public void Log(TraceLevel logLevel, Func<string> logFunc)
        {
            TraceClientHelpers.Log(logLevel, () => { return ("[" + FunctionName + "] " + logFunc()); } );
        }

        public void Dispose()
        {
            if (!Disposed)
            {
                LogFuncExit();
                Disposed = true;
            }
        }

        private string FunctionName { get; set; }
        private bool Disposed { get; set; }

        private void LogFuncEnter()
        {
            TraceClientHelpers.Log(TraceLevel.Info, "[{0}] Enter.", FunctionName);
        }

        private void LogFuncExit()
        {
            TraceClientHelpers.Log(TraceLevel.Info, "[{0}] Exit.", FunctionName);
        }
    }

}
