using System.Diagnostics;
using System.Runtime.CompilerServices;
using SqlServerStandIn;
using Welrobex.IS.Libraries.CheckCalls;

namespace CheckCalls.Tests
{
    /// <summary>The SQL Server stand-in on a free port of this process, with the sample data,
    /// changed where a test needs it.</summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly TdsServer _server;

        public StandIn(Action<CheckCallData> change = null)
        {
            CheckCallData data = CheckCallData.Load(Path.Combine(AppContext.BaseDirectory, "rsa-data.json"));
            change?.Invoke(data);
            Db = new CheckCallDatabase(data, TextWriter.Null);
            _server = new TdsServer(Db, 0);
            ConnectionString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=RSA;User ID=rsa;Password=rsa;Pooling=false", _server.Port);
        }

        public CheckCallDatabase Db { get; }
        public string ConnectionString { get; }

        public CheckCallsBll Open(DateTime virtualTime = default)
        {
            CheckCallsBll bll = new CheckCallsBll(ConnectionString);
            if (virtualTime != default)
            {
                bll.VirtualTime = virtualTime;
            }
            return bll;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>A new daily schedule with the default tolerances: at the start time, or every
        /// few hours from start to end.</summary>
        public static CheckCallSchedule Daily(CheckCallsBll bll, string siteID, TimeSpan start, int everyHours = 0, TimeSpan end = default)
        {
            CheckCallSchedule ccs = new CheckCallSchedule(bll.DefaultToleranceEarly, bll.DefaultToleranceLate) { SiteID = siteID, Name = "Rounds", Modified = true };
            ccs.TemporalExpression = new TemporalExpression
            {
                FreqType = FreqTypes.Daily, FreqInterval = 1, FreqSubdayType = everyHours > 0 ? FreqSubdayTypes.Hours : FreqSubdayTypes.SpecifiedTime,
                FreqSubdayInterval = everyHours, ActiveStartTime = start, ActiveEndTime = end, Modified = true
            };
            return ccs;
        }

        /// <summary>The library's trace switch at Verbose, as a program's config would set it.</summary>
        [ModuleInitializer]
        internal static void TraceEverything()
        {
            Switch.Initializing += (sender, e) =>
            {
                if (e.Switch.DisplayName == "WelrobexTracerLogLevel")
                {
                    e.Switch.Value = "Verbose";
                }
            };
        }
    }
}
