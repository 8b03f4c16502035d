/*
 * Builds the library's version banner from the version of the assembly holding this code;
 * CcsTracer writes it at the start and end of a block.
 */
using System;
using System.Reflection;

namespace Welrobex.IS.Libraries.CheckCalls
{
    /// <summary>
    /// Miscellaneous assembly info
    /// </summary>
    public static class ZInfo
    {
        public static string ZVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("IS-CheckCallsLibrary: {0}.{1:00}.{2}.{3:0000}", version.Major, version.Minor, version.Build, version.Revision);
        }


        // retained: for backwards compatibility
        public static string ZVersionx()
        {
            // Returns exactly what ZVersion returns.
            return ZVersion();
        }
    }
}
