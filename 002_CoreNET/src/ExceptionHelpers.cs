/*
 * Formats an exception and its chain of inner exceptions as one string.
 */
using System;
using System.Text;

namespace Core.NET
{
    public static class ExceptionHelpers
    {
        /// <summary>
        /// returns the exception hierachy as a string
        /// </summary>
        public static string MessageString(this Exception exception)
        {
            Exception e = exception;
            StringBuilder sb = new StringBuilder();
            // Entries are not separated: outer "a" wrapping IOException "b" gives "###
            // System.InvalidOperationException: a### System.IO.IOException: b". A null exception
            // gives an empty string.
            while (e != null)
            {
                sb.Append("### ");
                sb.Append(e.GetType().ToString());
                sb.Append(": ");
                sb.Append(e.Message ?? "<empty message>");
                e = e.InnerException;
            }
            return sb.ToString();
        }
    }
}
