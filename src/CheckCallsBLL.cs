/*
 * Acts as the business-layer entry point for check calls on top of a data access object built from
 * a connection string. Construction sets a seven-day projection horizon and loads default
 * tolerances and an email profile from static data. The second constructor also loads one site's
 * schedules. A received call is wrapped in CheckCallBasic and saved. If the site's anomaly detail
 * allows it, an anomaly is raised, which leads either to a distress email or to a reset of due
 * times. Saving a schedule re-projects its due times, and CheckMissedCheckCalls raises anomalies
 * for missed projections and marks them processed. VirtualTime stands in for the clock in schedule
 * reads, saves and missed-call queries.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Welrobex.IS.Libraries.CheckCalls.Diagnostics;


namespace Welrobex.IS.Libraries.CheckCalls
{
    public class CheckCallsBll
    {
        /// <summary>
        /// DateTime.MinValue, the default, means no virtual time is set, and the VirtualTime getter
        /// then returns the live clock.
        /// </summary>
        private DateTime _VirtualTime;
        private CheckCallsDataAccess Dal { get; set; }

        #region Public Members

        /// <summary>
        /// The data access object must exist before InitialiseStaticData runs, because the static
        /// data is read through it. CheckCallSchedules stays null until
        /// LoadCheckCallSchedulesForSite loads a site.
        /// </summary>
        public CheckCallsBll(string connectionString)
        {
            CcsTracer.LogLibBegin(connectionString);
            Dal = new CheckCallsDataAccess(connectionString);
            NumberOfProjectionDays = 7;
            InitialiseStaticData();
        }

        /// <summary>
        /// Schedules load after static data. Passing "" leaves CheckCallSchedules null.
        /// </summary>
        public CheckCallsBll(string connectionString, string siteID)
            : this(connectionString)
        {
            LoadCheckCallSchedulesForSite(siteID);
        }

        public string ZVersion()
        {
            return ZInfo.ZVersion();
        }

        /// <summary>
        /// Setting the value back to DateTime.MinValue makes the getter return DateTime.Now again.
        /// Any other value freezes the time at that moment.
        /// </summary>
        public DateTime VirtualTime
        {
            get
            {
                if (_VirtualTime == DateTime.MinValue)
                {
                    return DateTime.Now;
                }
                else
                {
                    return _VirtualTime;
                }
            }
            set
            {
                _VirtualTime = value;
                welrobex.Diagnostics.WelrobexDiagnostics.LogInfo("VirtualTime set to '{0}'", _VirtualTime.ToString("yyyy.MM.dd HH:mm:ss"));
            }
        }

        public string Username
        {
            get { return Dal.Username; }
            set { Dal.Username = value; }
        }

        /// <summary>
        /// SaveCheckCallSchedule uses this value as it stands. The parameterless
        /// CheckCallDueTimeProjectionBuild clamps it to between 2 and 99.
        /// </summary>
        public int NumberOfProjectionDays { get; set; }

        /// <summary>
        /// These hold 30 and 10 minutes unless static data overrides them.
        /// </summary>
        public int DefaultToleranceEarly { get; private set; }

        public int DefaultToleranceLate { get; private set; }

        /// <summary>
        /// This stays null unless static data has a DBEMAILPROFILE row. Without it, distress emails
        /// are only logged as a warning.
        /// </summary>
        public string DbEmailProfile { get; private set; }

        public CheckCallScheduleCollection CheckCallSchedules { get; private set; }

        /// <summary>
        /// Test the connection to the database
        /// </summary>
        /// <param name="connectionResponse"></param>
        /// <returns>-1 = There is no connection to the Database; 0 = Connection sucesfully established</returns>
        public int TestConnection(out string connectionResponse)
        {
            return Dal.TestConnection(out connectionResponse);
        }
        /// <summary>
        /// Set the CheckCallSchedules for SITE
        /// </summary>
        /// <param name="siteID"></param>
        public void LoadCheckCallSchedulesForSite(string siteID)
        {
            // Only the empty string is skipped, and a skipped call keeps the previous collection.
            // A null siteID still reaches the data layer.
            if (siteID != "")
            {
                CheckCallSchedules = Dal.GetCheckCallSchedules(siteID);
                CcsTracer.LogCheckCallScheduleCollection(CheckCallSchedules, siteID);
            }
        }

        /// <summary>
        /// Get a single check call for an id.
        /// </summary>
        /// <param name="ccsID"></param>
        /// <returns></returns>
        public CheckCallSchedule GetCheckCallSchedule(int ccsID)
        {
            // The schedule is read as at VirtualTime, not the live clock.
            CheckCallSchedule ccs = Dal.GetCheckCallSchedule(ccsID, VirtualTime);

            CcsTracer.LogCheckCallSchedule(ccs);

            return ccs;
        }


        /// <summary>
        /// Save a Check Call Schedule, if ccs.CheckCallScheduleID = 0 a new record will be created
        /// </summary>
        /// <param name="ccs"></param>
        /// <returns>0=Record saved; -1=Site not found; -2=Site is not current; -3=Site Name invalid; -4=Site Tolerance out of range; -5=Expression not valid; -99 General error</returns>
        public int SaveCheckCallSchedule(CheckCallSchedule ccs)
        {
            int recordChanged = -1;

            try
            {
                // The return codes listed in the summary come from the data layer. This method
                // adds -99 on its own.
                recordChanged = Dal.SaveCheckCallSchedule(ccs);
                // Flags are cleared, and due times projected from VirtualTime over
                // NumberOfProjectionDays, only when the save returns 0. A rejected schedule is not
                // re-projected.
                if (recordChanged == 0)
                {
                    //Clear modified flags
                    ccs.TemporalExpression.Modified = false;
                    ccs.Modified = false;

                    Dal.BuildProjectedTimes(VirtualTime, ccs, NumberOfProjectionDays);
                }
            }
            catch (Exception e)
            {
                // An exception thrown by the projection build also lands here, so -99 can be
                // returned after the record itself was saved.
                recordChanged = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(e, "!Exception in SaveCheckCallSchedule");
            }

            return recordChanged;
        }

        public int DeleteCheckCallSchedule(int ccsID)
        {
            // The method returns -1 if the data layer returns that, the data layer's own code
            // otherwise, and -99 when the call throws.
            int recordDeleted = -1;

            try
            {
                recordDeleted = Dal.DeleteCheckCallSchedule(ccsID);
            }
            catch (Exception e)
            {
                recordDeleted = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(e, "!Exception in DeleteCheckCallSchedule");
            }

            return recordDeleted;
        }

        public CheckCallProjectedDueTimeCollection GetCheckCallProjectedDueTimes(string siteID)
        {
            return Dal.GetCheckCallProjectedDueTimes(siteID);
        }

        public int CheckCallReceivedForSite(string siteID, int clockNo, bool isDistress, int tcuMenuCode, string ccrDetail)
        {
            // Calls that come in without a SIN are recorded with SIN 0.
            return CheckCallReceivedForSite(siteID, 0, clockNo, isDistress, tcuMenuCode, ccrDetail);
        }

        public int CheckCallReceivedForSite(string siteID, int sin, int clockNo, bool isDistress, int tcuMenuCode, string ccrDetail)
        {
            CheckCallBasic checkCall = new CheckCallBasic();

            checkCall.SiteID = siteID;
            checkCall.SIN = sin;
            checkCall.EmployeeClockNumber = clockNo;
            // This assignment goes through the Detail setter, so text longer than 500 characters
            // is cut to 500.
            checkCall.Detail = ccrDetail;
            checkCall.TcuMenuCode = tcuMenuCode;
            checkCall.IsDistress = isDistress;

            return CheckCallReceived(checkCall);
        }

        public int CheckMissedCheckCalls()
        {
            int retError = -1;

            try
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogInfo("CheckMissedCheckCalls called");
                // Missed calls are judged as at VirtualTime, but anomalies for them are raised
                // stamped with DateTime.Now.
                CheckCallsMissed c = Dal.GetCheckCallsMissed(VirtualTime);

                foreach (CheckCallMissed missedCall in c.CheckCalls)
                {
                    //Find matching anomalyDetails  
                    CheckCallAnomalyDetail anomalyDetail = c.AnomalyDetails.Find(delegate(CheckCallAnomalyDetail x) { return x.SiteID == missedCall.SiteID; });

                    if (anomalyDetail != null)
                    {
                        if (anomalyDetail.AnomalyRaise)
                        {
                            // For example, site S1 and schedule 5 give "SITEID=S1,CCSID=5".
                            string occurranceDetail = string.Format("SITEID={0},CCSID={1}", missedCall.SiteID, missedCall.CheckCallScheduleID);

                            Dal.CheckCallRaiseAnomoly(DateTime.Now, anomalyDetail, missedCall.EmpId,
                                occurranceDetail, missedCall.CheckCallScheduleID);
                        }
                    }

                    //Update the ProjectedCheckCall table
                    Dal.MissedCheckCallMarkAsProcessed(missedCall);
                }

                // Zero is returned only after every missed call has been handled.
                retError = 0;
            }
            catch (Exception e)
            {
                retError = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(e, "!Exception in CheckMissedCheckCalls");
                // The exception is rethrown, so the caller sees it rather than -99. Missed calls
                // handled before the failure have already been raised and marked.
                throw;
            }

            return retError;
        }

        public int CheckCallDueTimeProjectionBuild()
        {
            // This overload uses NumberOfProjectionDays, clamped by the overload it calls.
            return CheckCallDueTimeProjectionBuild(NumberOfProjectionDays);
        }

        public int CheckCallDueTimeProjectionBuild(int projectionDays)
        {
            int recordChanged = -1;

            try
            {
                // The two steps clamp the horizon to 2 through 99 days: 0 becomes 2, 150 becomes
                // 99, and 7 stays 7.
                projectionDays = Math.Min(projectionDays, 99); //Max 99 days for projections
                projectionDays = Math.Max(projectionDays, 2); //Min 2 days for projections

                welrobex.Diagnostics.WelrobexDiagnostics.LogInfo("CheckCallProjectionBuild called for {0} days", projectionDays);
                // No schedule is passed here, unlike SaveCheckCallSchedule, and projections start
                // from DateTime.Now rather than VirtualTime.
                recordChanged = Dal.BuildProjectedTimes(DateTime.Now, null, projectionDays);
            }
            catch (Exception e)
            {
                // Exceptions are logged but not turned into a code, so a build that throws returns
                // the initial -1.
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(e, "!Exception in CheckCallProjectionBuild");
            }

            return recordChanged;
        }


        #endregion

        private void InitialiseStaticData()
        {
            // Defaults are set before the read so that they survive a failed read, a null table or
            // missing keys.
            DefaultToleranceEarly = 30;
            DefaultToleranceLate = 10;

            try
            {
                DataTable d = Dal.GetStaticData();

                if (d != null)
                {
                    foreach (DataRow dataRow in d.Rows)
                    {
                        // Rows with a database null key or value are skipped.
                        if (!DBNull.Value.Equals(dataRow["RSA_Key"]) && !DBNull.Value.Equals(dataRow["RSA_Value"]))
                        {
                            string rsaValueStr = dataRow["RSA_Value"].ToString();
                            int ints;

                            // Keys are matched after ToUpper, so "CheckCallToleranceEarly" and
                            // "CHECKCALLTOLERANCEEARLY" both hit the first case. When a key
                            // appears twice, the later row wins.
                            switch (dataRow["RSA_Key"].ToString().ToUpper())
                            {
                                case "CHECKCALLTOLERANCEEARLY":
                                    // A value that is not an integer, such as "ten", leaves the
                                    // current tolerance in place.
                                    if (int.TryParse(rsaValueStr, out ints))
                                    {
                                        DefaultToleranceEarly = ints;
                                    }
                                    break;
                                case "CHECKCALLTOLERANCELATE":
                                    if (int.TryParse(rsaValueStr, out ints))
                                    {
                                        DefaultToleranceLate = ints;
                                    }
                                    break;
                                case "DBEMAILPROFILE":
                                    DbEmailProfile = rsaValueStr;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Values read before the exception are kept. The constructor carries on normally.
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(e, "!Exception in CheckCallsLib.FetchStaticData()");
            }
        }

        /// <summary>
        /// Assumes the CheckCall is Valid and not null
        /// </summary>
        /// <param name="checkCall"></param>
        private int CheckCallReceived(CheckCallBasic checkCall)
        {
            int recordChanged = -1;
            int excCode = -1;
            // One timestamp is captured so the anomaly, the distress email and the due-time reset
            // all carry the same time.
            DateTime checkCallTime = DateTime.Now;

            try
            {
                CcsTracer.LogCheckCallBasic(checkCall);
                //SAVE the Checkcall
                recordChanged = Dal.SaveCheckCallAnomaly(checkCall);
                // The save's result is what the method returns, unless a later step throws and
                // turns it into -99 even though the call was saved.
                welrobex.Diagnostics.WelrobexDiagnostics.LogInfo("SaveCheckCallRecieved returned siteID = {0}", checkCall.SiteID);

                //Find matching anomalyDetails  
                CheckCallAnomalyDetail anomalyDetail = checkCall.AnomalyDetails.Find(delegate(CheckCallAnomalyDetail x) { return x.SiteID == checkCall.SiteID; });

                if (anomalyDetail != null)
                {
                    if (anomalyDetail.AnomalyRaise)
                    {
                        //Raise anomaly or update due-time
                        string occurranceDetail = string.Format("SITEID={0}", checkCall.SiteID);
                        // Passing 0 as the schedule id lets the data layer find the schedule; a
                        // positive return is the new anomaly's code, which the due-time reset takes.
                        excCode = Dal.CheckCallRaiseAnomoly(checkCallTime, anomalyDetail, checkCall.EmployeeClockNumber,
                            occurranceDetail, 0);
                    }

                    // When there is no anomaly detail for the site, or AnomalyRaise is false,
                    // excCode stays -1, and neither the distress email nor the due-time reset
                    // happens.
                    if (excCode > 0)
                    {
                        // A distress call sends the email instead of resetting due times. A normal
                        // call resets due times using the anomaly code just returned.
                        if (checkCall.IsDistress)
                        {
                            //Distress Call
                            CheckCallDistressEmail(checkCallTime, checkCall, anomalyDetail);
                        }
                        else
                        {
                            //Reset Check Call DueTimes
                            Dal.CheckCallReceivedUpdateDueTimes(checkCallTime, checkCall.EmployeeClockNumber, excCode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                recordChanged = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(e, "!Exception in CheckCallReceived");
            }

            return recordChanged;
        }

        /// <summary>
        /// Sends to AnomalyEmail1 and AnomalyEmail2 joined by ";". If only one is set, no separator
        /// is added, and if neither is set, only a warning is logged.
        /// </summary>
        private void CheckCallDistressEmail(DateTime checkDateTime, CheckCallBasic checkCallBasic, CheckCallAnomalyDetail anomalyDetail)
        {
            int returnCode = -1;

            StringBuilder sbEmailAddressStr = new StringBuilder("");

            if (!String.IsNullOrEmpty(anomalyDetail.AnomalyEmail1))
            {
                sbEmailAddressStr.Append(anomalyDetail.AnomalyEmail1);
            }
            if (!String.IsNullOrEmpty(anomalyDetail.AnomalyEmail2))
            {
                if (sbEmailAddressStr.Length > 0)
                {
                    sbEmailAddressStr.Append(";");
                }
                sbEmailAddressStr.Append(anomalyDetail.AnomalyEmail2);
            }

            if (sbEmailAddressStr.Length > 0)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogInfo("EmailDistressCallDetails: Send Email To: {0}", sbEmailAddressStr.ToString());

                // The subject is repeated as the first line of the body.
                string subjStr = string.Format("Alert Call received for site '{0}'", anomalyDetail.SiteName);

                StringBuilder sbMessageStr = new StringBuilder("");
                sbMessageStr.AppendLine(subjStr);
                sbMessageStr.AppendLine("");
                sbMessageStr.AppendLine("Intelligent Scheduling has detected an alert call.");
                sbMessageStr.AppendLine("");
                // The received time is written day first, for example 25/12/2020 14:05:09. The
                // email footer carries ZVersion.
                sbMessageStr.AppendLine(string.Format(" Received at {0}", checkDateTime.ToString("dd/MM/yyyy HH:mm:ss")));
                sbMessageStr.AppendLine(string.Format(" Site SIN  = '{0}'", checkCallBasic.SIN));
                sbMessageStr.AppendLine(string.Format(" Site Name = '{0}'   (ID={1})", anomalyDetail.SiteName, anomalyDetail.SiteID));
                sbMessageStr.AppendLine(string.Format(" Employee            (ID={0})", checkCallBasic.EmployeeClockNumber));
                sbMessageStr.AppendLine("");
                sbMessageStr.AppendLine(string.Format("[this email was generated by {0}]", this.ZVersion()));

                if (!string.IsNullOrEmpty(this.DbEmailProfile))
                {
                    // The email is sent through the data layer under DbEmailProfile. Any code
                    // other than 0 is logged as a warning and nothing is retried.
                    returnCode = Dal.DbEmailSend(this.DbEmailProfile, sbEmailAddressStr.ToString(), subjStr, sbMessageStr.ToString());

                    if (returnCode != 0)
                    {
                        welrobex.Diagnostics.WelrobexDiagnostics.LogWarning("EmailDistressCallDetails", "Returned error code {0}", returnCode);
                    }
                }
                else
                {
                    welrobex.Diagnostics.WelrobexDiagnostics.LogWarning("EmailDistressCallDetails", "DbEmailProfile not setup, and no alternative emailer available");
                }
            }
            else
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogWarning("EmailDistressCallDetails", "No Email Addresses setup");
            }
        }

    }
}
