using System;
using System.Diagnostics;

namespace welrobex.Diagnostics
{
    /// <summary>
    /// The library's own logging. Messages are formatted with string.Format and written through
    /// System.Diagnostics.Trace, so whatever trace listeners the calling program configures receive
    /// them.
    /// </summary>
    public static class WelrobexDiagnostics
    {
        public static void LogInfo(string format, params object[] args)
        {
            Trace.TraceInformation(string.Format(format, args));
        }

        public static void LogWarning(string source, string format, params object[] args)
        {
            Trace.TraceWarning(string.Format("{0}: {1}", source, string.Format(format, args)));
        }

        public static void LogException(Exception e, string message)
        {
            Trace.TraceError(string.Format("{0}: {1}", message, e));
        }
    }
}
