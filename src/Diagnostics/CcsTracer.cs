/*
 * Writes the library's diagnostic trace through System.Diagnostics.Trace. Each logging method
 * checks one TraceSwitch first, so nothing is formatted when the configured level is too low.
 * Sections open with a '#3' or '#4' heading, indent their body with Trace.Indent and end with the
 * '>---' marker. The collection logger calls the schedule logger, which calls the expression
 * logger, so each nested section sits one indent level deeper than its parent. LogLibBegin and
 * LogLibEndof bracket a block, and the connection string is written only after
 * MaskConnectionString has replaced any password.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using Welrobex.IS.Libraries.CheckCalls;

namespace Welrobex.IS.Libraries.CheckCalls.Diagnostics
{
    /// <summary>
    /// All output depends on the WelrobexTracerLogLevel switch from configuration: Info for library
    /// begin and end and received calls, Verbose for schedules and expressions.
    /// </summary>
    internal class CcsTracer
    {
        /// <summary>
        /// Marks the end of a multi-line section and is written at the heading's indent level,
        /// after any Unindent.
        /// </summary>
        const string EndOfSection = ">---";
        /// <summary>
        /// Its level comes from the switch of this name in the application's configuration.
        /// TraceInfo is true for Info and Verbose, and TraceVerbose only for Verbose, so Verbose
        /// also produces every Info line. With no configured value the switch is off and every
        /// method here writes nothing.
        /// </summary>
        static TraceSwitch WelrobexTracerLogLevel = new TraceSwitch("WelrobexTracerLogLevel", "Trace Messages Logging Level");

        /// <summary>
        /// Opens the library's trace block at Info level with a dashed header, the version banner
        /// and the masked connection string; LogLibEndof writes the matching trailer.
        /// </summary>
        internal static void LogLibBegin(string connectionString)
        {
            if (WelrobexTracerLogLevel.TraceInfo)
            {
                Trace.WriteLine(string.Format("#3 >{0}", new string('-', 21)));  // section header
                Trace.WriteLine(string.Format("#3 {0}", ZInfo.ZVersion())); // assembly version info
                // A null string is reported as null and is not passed to the masker.
                if (connectionString != null)
                {
                    Trace.WriteLine(string.Format("#3 ConnectionString is [{0}]", MaskConnectionString(connectionString)));
                }
                else
                {
                    Trace.WriteLine(string.Format("#3 ConnectionString is null"));
                }
                Trace.WriteLine(EndOfSection);  // section end
            }
        }

        /// <summary>
        /// Parses the string into key/value pairs, overwrites the value of any Password or Pwd key
        /// with five asterisks and returns the builder's rebuilt text, so the result is the
        /// builder's rendering rather than the original characters.
        /// </summary>
        internal static string MaskConnectionString(string connectionString)
        {
            try
            {
                // Password values are replaced before logging or showing so they do not appear in the text.
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                // DbConnectionStringBuilder looks up keys without regard to case, so 'password' or
                // 'PWD' also match these entries.
                foreach (string key in new[] { "Password", "Pwd" })
                {
                    if (builder.ContainsKey(key))
                    {
                        builder[key] = "*****";
                    }
                }
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                // A string the builder cannot parse raises ArgumentException; returning a fixed
                // placeholder keeps any of the unparsed text, which may hold a password, out of
                // the log.
                return "(not shown)";
            }
        }

        /// <summary>
        /// Writes the version banner and a dashed trailer; the embedded newlines add two blank
        /// lines after it, pairing with LogLibBegin's header.
        /// </summary>
        internal static void LogLibEndof()
        {
            if (WelrobexTracerLogLevel.TraceInfo)
            {
                Trace.WriteLine(string.Format("#3 {0}", ZInfo.ZVersion())); // assembly version info
                Trace.WriteLine(string.Format("#3 <{0}\n\n", new string('-', 21))); // section trailer
            }
        }
        /// <summary>
        /// Logs a site's schedules at Verbose level: the count, then each schedule through
        /// LogCheckCallSchedule, whose own Indent nests it one level under this heading.
        /// </summary>
        internal static void LogCheckCallScheduleCollection(CheckCallScheduleCollection ccsCollection, string siteID)
        {
            if (WelrobexTracerLogLevel.TraceVerbose)
            {
                Trace.WriteLine(string.Format("#4 CheckCallScheduleCollection (for site {0}):", siteID));
                Trace.Indent();
                if (ccsCollection != null)
                {
                    Trace.WriteLine(string.Format("Count of CheckCall Schedules = {0}", ccsCollection.Items.Count));
                    foreach (CheckCallSchedule ccs in ccsCollection.Items)
                    {
                        LogCheckCallSchedule(ccs);
                    }
                }
                else
                {
                    Trace.WriteLine(string.Format("is null"));
                }
                // This Unindent must match the Indent above on every path, otherwise all later
                // trace output stays shifted.
                Trace.Unindent();
                Trace.WriteLine(EndOfSection);  // section end
            }
        }
        /// <summary>
        /// Called for each schedule by the collection logger; it writes the schedule's fields, then
        /// its expression with an empty context, so that expression's heading ends after the colon
        /// and sits one level deeper.
        /// </summary>
        internal static void LogCheckCallSchedule(CheckCallSchedule ccs)
        {
            if (WelrobexTracerLogLevel.TraceVerbose)
            {
                Trace.WriteLine(string.Format("#4 CheckCallSchedule:"));
                Trace.Indent();
                if (ccs != null)
                {
                    Trace.WriteLine(string.Format(".CheckCallScheduleID = {0}", ccs.CheckCallScheduleID));
                    Trace.WriteLine(string.Format(".Name = {0}", ccs.Name));
                    Trace.WriteLine(string.Format(".SiteID = {0}", ccs.SiteID));
                    Trace.WriteLine(string.Format(".Enabled = {0}", ccs.Enabled));
                    Trace.WriteLine(string.Format(".ToleranceEarly = {0}", ccs.ToleranceEarly));
                    Trace.WriteLine(string.Format(".ToleranceLate = {0}", ccs.ToleranceLate));
                    Trace.WriteLine(string.Format(".PublicHolidayMode = {0}", ccs.PublicHolidayMode));
                    Diagnostics.CcsTracer.LogTemporalExpression(ccs.TemporalExpression, "");
                }
                else
                {
                    Trace.WriteLine(string.Format("is null"));
                }
                Trace.Unindent();
                Trace.WriteLine(EndOfSection);  // section end
            }
        }
        // invoked also by...
        // instance method of  Welrobex.IS.Libraries.CheckCalls.TemporalExpression
        internal static void LogTemporalExpression(TemporalExpression txpr, string context)
        {
            // The context is appended to the heading to tell callers apart: the schedule logger
            // passes an empty string and TemporalExpression.Tracer passes 'SelfTrace'.
            if (WelrobexTracerLogLevel.TraceVerbose)
            {
                Trace.WriteLine(string.Format("#4 TemporalExpression: {0}", context));
                Trace.Indent();
                if (txpr != null)
                {
                    Trace.WriteLine(string.Format(".TemporalExpressionID = {0}", txpr.TemporalExpressionID));
                    // GetDescription reads DateTime.Now, so whether a 'Begins on' part appears
                    // depends on when the trace is written.
                    Trace.WriteLine(string.Format(".Description = {0}", txpr.GetDescription()));
                    // Each enum is written as its number, then its name; a value with no single
                    // member, such as 12, has no name and prints as '12 (12)'.
                    Trace.WriteLine(string.Format(".FreqType = {0} ({1})", (int)txpr.FreqType, txpr.FreqType));
                    Trace.WriteLine(string.Format(".FreqInterval = {0}", txpr.FreqInterval));
                    Trace.WriteLine(string.Format(".FreqSubdayType = {0} ({1})", (int)txpr.FreqSubdayType, txpr.FreqSubdayType));
                    Trace.WriteLine(string.Format(".FreqSubdayInterval = {0}", txpr.FreqSubdayInterval));
                    Trace.WriteLine(string.Format(".FreqRelativeInterval = {0}", txpr.FreqRelativeInterval));
                    Trace.WriteLine(string.Format(".FreqRecurrenceFactor = {0}", txpr.FreqRecurrenceFactor));
                    Trace.WriteLine(string.Format(".ActiveStartDate = {0}", txpr.ActiveStartDate.ToString("yyyy.MM.dd")));
                    Trace.WriteLine(string.Format(".ActiveStartTime = {0}", txpr.ActiveStartTime));
                    Trace.WriteLine(string.Format(".ActiveEndDate = {0}", txpr.ActiveEndDate.ToString("yyyy.MM.dd")));
                    Trace.WriteLine(string.Format(".ActiveEndTime = {0}", txpr.ActiveEndTime));
                    Trace.WriteLine(string.Format(".DateCreated = {0}", txpr.DateCreated.ToString("yyyy.MM.dd HH:mm:ss")));
                    Trace.WriteLine(string.Format(".DateModified = {0}", txpr.DateModified.ToString("yyyy.MM.dd HH:mm:ss")));
                    Trace.WriteLine(string.Format(".VersionNumber = {0}", txpr.VersionNumber));
                }
                else
                {
                    Trace.WriteLine(string.Format("is null"));
                }
                Trace.Unindent();
                Trace.WriteLine(EndOfSection);  // section end
            }
        }
        /// <summary>
        /// Logs one received call at Info level, indented under its heading; unlike the sections
        /// above, it writes no '&gt;---' closing marker.
        /// </summary>
        internal static void LogCheckCallBasic(CheckCallBasic checkCallBasic)
        {
            if (WelrobexTracerLogLevel.TraceInfo)
            {
                Trace.WriteLine(string.Format("#3 LogCheckCallBasic:"));
                Trace.Indent();
                Trace.WriteLine(string.Format("SiteID = {0}", checkCallBasic.SiteID));
                Trace.WriteLine(string.Format("SIN = {0}", checkCallBasic.SIN));
                Trace.WriteLine(string.Format("ClockNo = {0}", checkCallBasic.EmployeeClockNumber));
                Trace.WriteLine(string.Format("IsDistress = {0}", checkCallBasic.IsDistress));
                Trace.WriteLine(string.Format("tcuMenuCode = {0}", checkCallBasic.TcuMenuCode));
                Trace.WriteLine(string.Format("ccrDetail = {0}", checkCallBasic.Detail));
                Trace.Unindent();
            }
        }
    }
}
