/*
 * Tests CheckCallsBll against StandIn, whose data a test can edit through a callback before the
 * bll opens it. Most tests open a bll with StandIn.Open, some at a given virtual time, then call
 * one operation and check both the code it returns and the rows then held in standIn.Db.Data. In
 * these tests 0 means success and -1 a failed save or delete, while TestConnection answers 0, 1 or
 * 2. Two tests use no StandIn: one connects to a port where nothing listens, the other only
 * watches the trace written while a bll is built.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;
using Welrobex.IS.Libraries.CheckCalls;
using Xunit;

namespace CheckCalls.Tests
{
    public class CheckCallsBllTests
    {
        /// <summary>
        /// Local midnight at the start of tomorrow, read once for the class; several tests pass it,
        /// or an hour on that day, as the bll's virtual time.
        /// </summary>
        private static readonly DateTime Tomorrow = DateTime.Today.AddDays(1);

        /// <summary>
        /// The sample data gives tolerances of 15 and 5 minutes and the profile RSA Alerts. With
        /// RSA_Config gone, the bll falls back to 30 and 10 and has no profile. With tolerance
        /// values that are not numbers it also falls back to 30 and 10, but it still reads the
        /// profile.
        /// </summary>
        [Theory]
        [InlineData("sample", 15, 5, "RSA Alerts")]
        [InlineData("no RSA_Config", 30, 10, null)]
        [InlineData("not a number", 30, 10, "RSA Alerts")]
        public void OpeningReadsTolerancesAndMailProfile(string data, int early, int late, string profile)
        {
            using StandIn standIn = new StandIn(d =>
            {
                // The data argument only picks which edit to make; "sample" matches no branch and
                // leaves the data unchanged.
                if (data == "no RSA_Config")
                {
                    d.RSA_Config = null;
                }
                else if (data == "not a number")
                {
                    d.RSA_Config["CheckCallToleranceEarly"] = "soon";
                    d.RSA_Config["checkcalltolerancelate"] = "";
                }
            });
            CheckCallsBll bll = standIn.Open();
            Assert.Equal((early, late, profile), (bll.DefaultToleranceEarly, bll.DefaultToleranceLate, bll.DbEmailProfile));
        }

        /// <summary>
        /// TestConnection answers 0 when DBXConfig holds a version. It answers 1 when the table is
        /// there but the version row is missing or empty, and 2 when the query itself fails, with
        /// the SQL error text in the response.
        /// </summary>
        [Theory]
        [InlineData("sample", 0, "RSADBVersion=4.2.0")]
        [InlineData("no version row", 1, "ConnectionString=")]
        [InlineData("empty version", 1, "ConnectionString=")]
        [InlineData("no DBXConfig", 2, "Invalid object name 'DBXConfig'")]
        public void TestConnectionReportsTheDatabaseState(string data, int expected, string text)
        {
            using StandIn standIn = new StandIn(d =>
            {
                if (data == "no version row")
                {
                    d.DBXConfig.Clear();
                }
                else if (data == "empty version")
                {
                    d.DBXConfig["RSADBVERSION"] = "";
                }
                else if (data == "no DBXConfig")
                {
                    d.DBXConfig = null;
                }
            });
            Assert.Equal(expected, standIn.Open().TestConnection(out string response));
            Assert.Contains(text, response);
            // The version is reported only on success, so "RSADBVersion=" appears exactly when the
            // code is 0.
            Assert.Equal(expected == 0, response.Contains("RSADBVersion="));
            // Whatever the code, the response carries the connection string with its password
            // masked.
            Assert.Contains("password=*****", response);
        }

        [Fact]
        public void TestConnectionGives2WhenNothingListens()
        {
            // Takes a port the system has just handed out and stops listening on it, so the
            // connection attempt below finds nothing there.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // Connect Timeout bounds the wait, and Pooling=false keeps the attempt from reusing a
            // pooled connection; the failure is expected as code 2 with SqlException named in the
            // response.
            CheckCallsBll bll = new CheckCallsBll(string.Format("Data Source=127.0.0.1,{0};User ID=rsa;Password=rsa;Connect Timeout=3;Pooling=false", port));
            Assert.Equal(2, bll.TestConnection(out string response));
            Assert.Contains("SqlException", response);
        }

        [Fact]
        public void SaveProjectsDueTimesFromVirtualTimeAndUpdateRaisesVersion()
        {
            using StandIn standIn = new StandIn();
            CheckCallsBll bll = standIn.Open(Tomorrow.AddHours(6));
            CheckCallSchedule ccs = StandIn.Daily(bll, "HARBOUR01", new TimeSpan(8, 0, 0));

            Assert.Equal(0, bll.SaveCheckCallSchedule(ccs));
            Assert.True(ccs.CheckCallScheduleID > 0);
            // A successful save clears the Modified flags of both the schedule and its temporal
            // expression.
            Assert.False(ccs.Modified || ccs.TemporalExpression.Modified);
            List<CheckCallProjectedDueTime> due = bll.GetCheckCallProjectedDueTimes("HARBOUR01").Items;
            // There are seven due times at 08:00, from tomorrow through the seventh day; the first
            // falls after the 06:00 virtual time.
            Assert.Equal(Enumerable.Range(1, 7).Select(day => DateTime.Today.AddDays(day).AddHours(8)), due.Select(d => d.DueTime));
            // Each window uses the sample tolerances, 15 minutes early and 5 late, and the late
            // edge is the last second of its minute: for 08:00 the window runs from 07:45:00 to
            // 08:05:59.
            Assert.All(due, d => Assert.Equal((ccs.CheckCallScheduleID, d.DueTime.AddMinutes(-15), d.DueTime.AddMinutes(5).AddSeconds(59)),
                (d.CheckCallScheduleID, d.DueTimeEarly, d.DueTimeLate)));

            // Only the schedule is marked modified here, so saving raises its version to 2 while
            // the temporal expression stays at 1.
            ccs.Name = "Renamed";
            ccs.Modified = true;
            Assert.Equal(0, bll.SaveCheckCallSchedule(ccs));
            CheckCallSchedule saved = bll.GetCheckCallSchedule(ccs.CheckCallScheduleID);
            Assert.Equal(("Renamed", 2, 1), (saved.Name, saved.VersionNumber, saved.TemporalExpression.VersionNumber));
        }

        [Fact]
        public void SaveForAnUnknownSiteFailsAndCanBeSavedAgain()
        {
            using StandIn standIn = new StandIn();
            CheckCallsBll bll = standIn.Open(Tomorrow);
            CheckCallSchedule ccs = StandIn.Daily(bll, "NOWHERE", new TimeSpan(8, 0, 0));

            // For a site the database does not know, the save returns -1, both Modified flags stay
            // set and no temporal expression row is left, so the same object can be saved again.
            Assert.Equal(-1, bll.SaveCheckCallSchedule(ccs));
            Assert.True(ccs.Modified && ccs.TemporalExpression.Modified);
            Assert.Empty(standIn.Db.Data.TemporalExpressions);

            ccs.SiteID = "MALL02";
            Assert.Equal(0, bll.SaveCheckCallSchedule(ccs));
            // A bll opened for MALL02 lists the schedule under the id that the second save
            // assigned.
            Assert.Equal(ccs.CheckCallScheduleID, new CheckCallsBll(standIn.ConnectionString, "MALL02").CheckCallSchedules[0].CheckCallScheduleID);
        }

        [Fact]
        public void ReadingSchedulesGivesBackEverySavedField()
        {
            using StandIn standIn = new StandIn();
            CheckCallsBll bll = standIn.Open();
            // The tolerances 20 and 7 given to the constructor come back as ToleranceEarly and
            // ToleranceLate.
            CheckCallSchedule ccs = new CheckCallSchedule(20, 7)
            {
                SiteID = "MALL02", Name = "Night patrol", Enabled = false, PublicHolidayMode = CheckCallSchedulePublicHolidayMode.Exclude, Modified = true,
                TemporalExpression = new TemporalExpression
                {
                    FreqType = FreqTypes.MonthlyRelative, FreqInterval = 9, FreqRelativeInterval = 16, FreqRecurrenceFactor = 2,
                    FreqSubdayType = FreqSubdayTypes.Minutes, FreqSubdayInterval = 45, ActiveStartDate = DateTime.Today.AddDays(3),
                    ActiveEndDate = DateTime.Today.AddDays(90), ActiveStartTime = new TimeSpan(8, 15, 42), ActiveEndTime = new TimeSpan(17, 30, 0), Modified = true
                }
            };
            Assert.Equal(0, bll.SaveCheckCallSchedule(ccs));

            CheckCallSchedule fromSite = Assert.Single(new CheckCallsBll(standIn.ConnectionString, "MALL02").CheckCallSchedules.Items);
            // The schedule is read twice, once through the site's list and once by id, and both
            // copies must match every field.
            foreach (CheckCallSchedule got in new[] { fromSite, bll.GetCheckCallSchedule(ccs.CheckCallScheduleID) })
            {
                Assert.Equal((ccs.CheckCallScheduleID, "MALL02", "Night patrol", false, 20, 7, CheckCallSchedulePublicHolidayMode.Exclude, 1, DateTime.Today),
                    (got.CheckCallScheduleID, got.SiteID, got.Name, got.Enabled, got.ToleranceEarly, got.ToleranceLate, got.PublicHolidayMode, got.VersionNumber, got.DateCreated));
                TemporalExpression x = got.TemporalExpression;
                Assert.Equal((ccs.TemporalExpression.TemporalExpressionID, FreqTypes.MonthlyRelative, 9, 16, 2, FreqSubdayTypes.Minutes, 45),
                    (x.TemporalExpressionID, x.FreqType, x.FreqInterval, x.FreqRelativeInterval, x.FreqRecurrenceFactor, x.FreqSubdayType, x.FreqSubdayInterval));
                // Times are kept to the minute: a start of 08:15:42 comes back as 08:15:00, and an
                // end of 17:30:00 as 17:30:59, the last second of its minute.
                Assert.Equal((DateTime.Today.AddDays(3), new TimeSpan(8, 15, 0), DateTime.Today.AddDays(90), new TimeSpan(17, 30, 59)),
                    (x.ActiveStartDate, x.ActiveStartTime, x.ActiveEndDate, x.ActiveEndTime));
            }
            // An id with no schedule gives null, and so does the schedule list of a bll opened
            // with an empty site id.
            Assert.Null(bll.GetCheckCallSchedule(ccs.CheckCallScheduleID + 1));
            Assert.Null(new CheckCallsBll(standIn.ConnectionString, "").CheckCallSchedules);
        }

        [Fact]
        public void DeleteRemovesTheScheduleAndItsOpenDueTimes()
        {
            using StandIn standIn = new StandIn();
            CheckCallsBll bll = standIn.Open(Tomorrow);
            CheckCallSchedule ccs = StandIn.Daily(bll, "HARBOUR01", new TimeSpan(8, 0, 0));
            Assert.Equal(0, bll.SaveCheckCallSchedule(ccs));
            Assert.NotEmpty(bll.GetCheckCallProjectedDueTimes("HARBOUR01").Items);

            // Deleting drops the schedule together with its projected due times; deleting the same
            // id again finds nothing and returns -1.
            Assert.Equal(0, bll.DeleteCheckCallSchedule(ccs.CheckCallScheduleID));
            Assert.Null(bll.GetCheckCallSchedule(ccs.CheckCallScheduleID));
            Assert.Empty(bll.GetCheckCallProjectedDueTimes("HARBOUR01").Items);
            Assert.Equal(-1, bll.DeleteCheckCallSchedule(ccs.CheckCallScheduleID));
        }

        [Fact]
        public void ProjectionBuildRebuildsEveryScheduleForTwoTo99Days()
        {
            using StandIn standIn = new StandIn();
            CheckCallsBll bll = standIn.Open(DateTime.Now.AddDays(10));
            foreach (string site in new[] { "HARBOUR01", "MALL02" })
            {
                // Each schedule runs from 00:00 to 23:00 with interval 1, and the counts below
                // assume 24 due times a day.
                Assert.Equal(0, bll.SaveCheckCallSchedule(StandIn.Daily(bll, site, TimeSpan.Zero, 1, new TimeSpan(23, 0, 0))));
            }

            // The day count is held between 2 and 99. Asking for 0 days gives 2 × 24 = 48 due
            // times per site, and asking for 150 gives 99 × 24 = 2376.
            Assert.Equal(0, bll.CheckCallDueTimeProjectionBuild(0));
            Assert.All(new[] { "HARBOUR01", "MALL02" }, site => Assert.Equal(2 * 24, bll.GetCheckCallProjectedDueTimes(site).Items.Count));
            Assert.Equal(0, bll.CheckCallDueTimeProjectionBuild(150));
            Assert.All(new[] { "HARBOUR01", "MALL02" }, site => Assert.Equal(99 * 24, bll.GetCheckCallProjectedDueTimes(site).Items.Count));
        }

        [Fact]
        public void CheckCallMarksTheDueTimeWhoseWindowHoldsIt()
        {
            using StandIn standIn = new StandIn();
            DateTime now = DateTime.Now;
            // The virtual time lies 30 minutes back, before the due time that is set at now's time
            // of day.
            CheckCallsBll bll = standIn.Open(now.AddMinutes(-30));
            Assert.Equal(0, bll.SaveCheckCallSchedule(StandIn.Daily(bll, "HARBOUR01", now.TimeOfDay)));

            Assert.Equal(0, bll.CheckCallReceivedForSite("HARBOUR01", 1234, false, 0, "All quiet"));
            List<CheckCallProjectedDueTime> due = bll.GetCheckCallProjectedDueTimes("HARBOUR01").Items;
            // The due time matched is now cut to the minute: a call at 14:37:52 marks the 14:37:00
            // due time, and every other due time keeps ReceivedID 0.
            DateTime held = now.Date.Add(new TimeSpan(now.Hour, now.Minute, 0));
            Assert.True(due.Single(d => d.DueTime == held).ReceivedID > 0);
            Assert.All(due.Where(d => d.DueTime != held), d => Assert.Equal(0, d.ReceivedID));
        }

        [Theory]
        [InlineData("HARBOUR01", "Harbour Warehouse", "control.room@example.com;harbour.manager@example.com")]
        [InlineData("MALL02", "Eastgate Mall", "mall.security@example.com")]
        public void DistressCallMailsAnAlert(string site, string name, string sendTo)
        {
            using StandIn standIn = new StandIn();
            // A distress call (the true argument) for employee 77 sends exactly one mail through
            // the profile RSA Alerts to the site's recipients, joined by semicolons when there are
            // several, with the site's name in the subject.
            Assert.Equal(0, standIn.Open().CheckCallReceivedForSite(site, 77, true, 0, "Intruder at gate 3"));
            MailRow mail = Assert.Single(standIn.Db.Data.Mails);
            Assert.Equal(("RSA Alerts", sendTo, string.Format("Alert Call received for site '{0}'", name)), (mail.Profile, mail.SendTo, mail.Subject));
            Assert.Contains("Employee            (ID=77)", mail.Body);
        }

        [Fact]
        public void DistressCallWithoutMailProfileSendsNothing()
        {
            using StandIn standIn = new StandIn(d => d.RSA_Config.Remove("DbEmailProfile"));
            // Without a mail profile the call still returns 0 and records one anomaly with code
            // 2060, but sends no mail.
            Assert.Equal(0, standIn.Open().CheckCallReceivedForSite("HARBOUR01", 77, true, 0, "Intruder at gate 3"));
            Assert.Equal("2060", Assert.Single(standIn.Db.Data.Anomalies).ExtCode);
            Assert.Empty(standIn.Db.Data.Mails);
        }

        [Fact]
        public void MissedCheckCallsRaiseOneAnomalyEachWhereTheSiteRaises()
        {
            using StandIn standIn = new StandIn();
            CheckCallsBll bll = standIn.Open(Tomorrow);
            foreach (string site in new[] { "HARBOUR01", "MALL02" })
            {
                Assert.Equal(0, bll.SaveCheckCallSchedule(StandIn.Daily(bll, site, new TimeSpan(8, 0, 0), 1, new TimeSpan(10, 0, 0))));
            }
            // With the virtual time moved to the midnight after tomorrow, the 08:00 to 10:00 due
            // times of tomorrow lie in the past.
            bll.VirtualTime = Tomorrow.AddDays(1);

            Assert.Equal(0, bll.CheckMissedCheckCalls());
            // A second check adds nothing, so each missed due time gives one anomaly. Three are
            // counted, all critical with code 2062 and all for HARBOUR01, although MALL02 has a
            // schedule too.
            Assert.Equal(0, bll.CheckMissedCheckCalls());
            List<AnomalyRow> raised = standIn.Db.Data.Anomalies;
            Assert.Equal(3, raised.Count);
            Assert.All(raised, a => Assert.Equal(("2062", "HARBOUR01", "Y"), (a.ExtCode, a.SiteId, a.Critical)));
        }

        [Fact]
        public void OpeningTracesTheConnectionStringWithThePasswordMasked()
        {
            using StringWriter trace = new StringWriter();
            using TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            // Trace.Listeners is shared by the whole process, so the listener is removed in the
            // finally block whatever the constructor does.
            Trace.Listeners.Add(listener);
            try
            {
                // Port 1 with a one-second timeout; only the trace written while the bll is built
                // matters here.
                new CheckCallsBll("Data Source=127.0.0.1,1;User ID=rsa;Password=s3cret;Connect Timeout=1;Pooling=false");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // The trace holds the connection string with the password replaced by asterisks, and
            // never the password itself.
            Assert.Contains("password=*****", trace.ToString());
            Assert.DoesNotContain("s3cret", trace.ToString());
        }
    }
}
