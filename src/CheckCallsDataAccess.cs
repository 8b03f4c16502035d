/*
 * Reads and writes check-call schedules, received and missed check calls, projected due times,
 * anomaly settings and employee details in a SQL Server database, mostly through stored
 * procedures. Most public methods open their own SqlConnection from ConnectionString and run one
 * command with the configured Timeout. They map reader rows through the private Fill helpers, then
 * catch and log any exception instead of rethrowing it. Callers learn the outcome from an int code
 * (usually 0 success, -1 not confirmed by the database, -99 exception) or from an empty collection
 * or a null object. Saving a schedule is the one multi-command path: the temporal expression is
 * written first in a shared transaction, so its new ID can go out with the schedule row.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using welrobex.Diagnostics;

namespace Welrobex.IS.Libraries.CheckCalls
{
    /// <summary>
    /// Keeps no open connection between calls. Its only state is the connection string and the
    /// username, so one instance can serve many calls in turn, each opening and disposing its own
    /// connection.
    /// </summary>
    internal class CheckCallsDataAccess
    {
        // this is not a UserName - its a machine name of the person who is viewing the
        public string Username
        {
            // A null or empty value set by a caller reads back as an empty string, so the private
            // schedule save always sends a string to @userName. The constructor seeds "n/a", so a
            // fresh instance never reports empty.
            get
            {
                if (!string.IsNullOrEmpty(_Username))
                {
                    return _Username;
                }

                return "";
            }
            set { _Username = value; }
        }

        // and who is pressing the buttons
        private string _Username;

        /// <summary>
        /// Only stores the connection string; nothing is opened or checked here. A bad string first
        /// shows up when a method calls Open, and in most methods that method's own catch logs it.
        /// </summary>
        public CheckCallsDataAccess(string connectionString)
        {
            ConnectionString = connectionString;
            Username = "n/a";
        }

        /// <summary>
        /// Set once by the constructor and read by each database call in this class.
        /// </summary>
        public string ConnectionString { get; private set; }

        /// <summary>
        /// Recomputed on each access rather than stored, so each command takes the AppSettings
        /// value as ConfigurationManager reports it at that moment.
        /// </summary>
        public int Timeout
        {
            get
            {
                // get the timeout setting in seconds, defaulting to 30
                string timeout = ConfigurationManager.AppSettings["Timeout"];
                int timeoutInt;
                // A missing or empty setting is replaced by "30" before parsing. A value that will
                // not parse, such as "abc", also gives 30, while "45" gives 45. A value of 0
                // passes through, and SqlCommand treats a CommandTimeout of 0 as no time limit; a
                // negative value makes setting CommandTimeout throw.
                if (int.TryParse((string.IsNullOrEmpty(timeout)) ? "30" : timeout, out timeoutInt))
                {
                    return timeoutInt;
                }
                else
                {
                    return 30;
                }
            }
        }

        /// <summary>
        /// Probes the database, returning a status code plus readable text through the out
        /// parameter. The code only moves down from 2 as steps succeed. Opening the connection and
        /// running the version query reaches 1, and finding a non-empty version value reaches 0.
        /// For example, an unreachable server leaves 2, and a database without the DBXConfig table
        /// also stays at 2 because the query throws.
        /// </summary>
        public int TestConnection(out string connectionResponse)
        {
            // res [See TestDatabase2_GetConnectionState]
            //  0 : Connection is good
            //  1 : Connection is good but RSA database not initialised
            //  2 : Failed to connect to database
            int res = 2;
            // The text built here goes back to the caller. It starts with the connection string,
            // its password masked, followed by the version line or the exception text.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(string.Format("ConnectionString='{0}'", Diagnostics.CcsTracer.MaskConnectionString(ConnectionString)));

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    // If Open throws, control jumps to the catch with res still 2, and the
                    // exception text is appended after the connection string line.
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandText = "SELECT DBX_Value FROM DBXConfig WHERE DBX_Key = 'RSADBVERSION'";

                        SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                        // Set only after ExecuteReader returns, so reaching 1 shows the server
                        // accepted the query against DBXConfig, even if no matching row exists.
                        res = 1;
                        if (r.Read())
                        {
                            string response = r.GetString(r.GetOrdinal("DBX_Value"));
                            // A row whose value is empty leaves res at 1 and adds no version line.
                            // A NULL value makes GetString throw, which also ends with res at 1,
                            // because the catch does not reset it.
                            if (!string.IsNullOrEmpty(response))
                            {
                                stringBuilder.AppendLine(string.Format("RSADBVersion={0}", response));

                                res = 0;
                            }
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch leaves res as it was, so the returned code reflects the last step that
                // completed. ex.ToString() adds the exception type, message and stack trace to the
                // response text.
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetCheckCallSchedules - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));

                stringBuilder.AppendLine(ex.ToString());
            }

            // The out text is assigned on every path, including after an exception, so the caller
            // always has something to show.
            connectionResponse = stringBuilder.ToString();
            return res;
        }

        /// <summary>
        /// Returns the key and value columns of the config table as a DataTable. It returns null
        /// when the table does not exist, because the IF EXISTS branch then yields no result set
        /// and Fill adds no table. It also returns null after any exception, which is logged.
        /// </summary>
        public System.Data.DataTable GetStaticData()
        {
            System.Data.DataTable dtReturn = null;
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.Text;

                        StringBuilder sb = new StringBuilder();
                        // Checks sysobjects first so that a database without the table gives no
                        // result set instead of an invalid-object error. The caller then sees null
                        // rather than a logged exception.
                        sb.AppendLine("IF EXISTS (select * from dbo.sysobjects where id = object_id(N'[dbo].[RSA_Config]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)");
                        sb.AppendLine("begin");
                        sb.AppendLine("  SELECT RSA_Key, RSA_Value FROM RSA_Config");
                        sb.AppendLine("end");

                        // you could have many Result Sets if required, it isn't restricted to a single SELECT
                        cmd.CommandText = sb.ToString();
                        System.Data.DataSet ds = new System.Data.DataSet();
                        System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmd);
                        // The connection is already open, so SqlDataAdapter.Fill uses it as it is
                        // and leaves it open for the using block to close. Fill adds one DataTable
                        // per result set in the batch.
                        sda.Fill(ds);
                        if (ds != null)
                        {
                            if (ds.Tables.Count > 0)
                            {
                                // Only the first result set is returned; tables from any further
                                // SELECTs added to the batch would land in ds.Tables[1] onward and
                                // be dropped here.
                                dtReturn = ds.Tables[0]; 
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetStaticData - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return dtReturn;
        }

        /// <summary>
        /// Loads the schedules for one site with their temporal expressions, one CheckCallSchedule
        /// per row of the procedure's single result set. It never returns null. On failure the
        /// caller gets whatever was collected before the exception, possibly an empty collection,
        /// and the error is only logged.
        /// </summary>
        public CheckCallScheduleCollection GetCheckCallSchedules(string siteID)
        {
            CheckCallScheduleCollection res = new CheckCallScheduleCollection();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallSchedulesForSite_Get";
                        cmd.Parameters.Add("@siteID", System.Data.SqlDbType.VarChar, 10).Value = siteID;

                        SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);

                        while (r.Read())
                        {
                            CheckCallSchedule checkCallSchedule = new CheckCallSchedule();
                            // FillCheckCallSchedule returns false when the row's TXPR_ID is 0 or
                            // less, so such a schedule is left out of the list.
                            if (FillCheckCallSchedule(checkCallSchedule, r))
                            {
                                res.Add(checkCallSchedule);
                            }
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetCheckCallSchedules - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Fetches one schedule by ID. It returns null when no row comes back or when the exception
        /// happens before the row is read.
        /// </summary>
        public CheckCallSchedule GetCheckCallSchedule(int ccsID, DateTime virtualTime)
        {
            CheckCallSchedule res = null;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;

                        // SHOULD NOT BE CALLING THIS NOW, BUT GetCheckCallSchedules instead
                        cmd.CommandText = "welrobex_rsa_CheckCallSchedule_Get";
                        cmd.Parameters.Add("@ccsID", System.Data.SqlDbType.Int).Value = ccsID;

                        SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);

                        if (r.Read())
                        {
                            res = new CheckCallSchedule();
                            // The Fill result is not checked here, unlike in the list version. A
                            // row with a TXPR_ID of 0 or less still comes back, with its
                            // TemporalExpression as the CheckCallSchedule constructor set it.
                            // Because res exists before filling, an exception while reading a
                            // column returns a partly filled schedule rather than null.
                            FillCheckCallSchedule(res, r);
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetCheckCallSchedule - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Saves a schedule and its temporal expression as one unit. It returns 0 when everything
        /// that needed saving was saved and committed, -1 when a procedure did not output a
        /// positive ID, and -99 on an exception. Only parts whose Modified flag is set are written.
        /// When nothing is modified it commits an empty transaction and returns 0.
        /// </summary>
        public int SaveCheckCallSchedule(CheckCallSchedule ccs)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    // everything will run inside a sql transaction, which means that when we execute separate stored procedures,
                    // they will run within the same context, and so, if a constraint fails, everthing else fails.
                    SqlTransaction sqlTrans = conn.BeginTransaction();

                    try
                    {
                        // The expression is written first because SaveTemporalExpression stores
                        // the database's ID in ccs.TemporalExpression.TemporalExpressionID, and
                        // the schedule save sends that ID as @txprID. In the reverse order a
                        // schedule would be sent with the expression ID it had before the save.
                        if (ccs.TemporalExpression.Modified)
                        {
                            res = SaveTemporalExpression(ccs.TemporalExpression, conn, sqlTrans);
                        }
                        else
                        {
                            // Seeding 0 lets the schedule step run when only the schedule changed,
                            // since that step is gated on res being 0.
                            res = 0;
                        }

                        // If the expression save returned -1 or -99, the schedule is not attempted
                        // and res carries that code to the rollback below. Example: the expression
                        // procedure outputs ID 0, res becomes -1, the schedule is skipped and
                        // nothing is committed.
                        if (ccs.Modified && (res == 0))
                        {
                            res = SaveCheckCallSchedule(ccs, conn, sqlTrans);
                        }

                        if (res == 0)
                        {
                            // Commits both writes together. Whether the transaction commits or
                            // rolls back, any ID or DateModified value the private saves already
                            // wrote onto ccs stays on the objects.
                            sqlTrans.Commit();
                        }
                        else
                        {
                            // need to fail everything
                            sqlTrans.Rollback();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The private saves catch their own exceptions and return -99. This catch
                        // therefore sees failures from Commit itself or from reading Modified on a
                        // null TemporalExpression.
                        res = -99;
                        welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                            @"!Exception1 in DAL_CheckCalls.SaveCheckCallSchedule - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));

                        try
                        {
                            // The rollback is wrapped on its own so that a failing rollback, such
                            // as one on a connection that has already dropped, is logged instead
                            // of escaping; res stays -99 either way.
                            sqlTrans.Rollback();
                        }
                        catch (Exception exi)
                        {
                            welrobex.Diagnostics.WelrobexDiagnostics.LogException(exi,
                                @"!Exception2 (Rollback) in DAL_CheckCalls.SaveCheckCallSchedule - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when opening the connection or beginning the transaction fails, before
                // any write was attempted.
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception3 in DAL_CheckCalls.SaveCheckCallSchedule - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// DEPRECATED: Use SaveCheckCallReceived(CheckCallReceived checkCallReceived)
        /// </summary>
        /// <returns></returns>
        [Obsolete("Replaced By SaveCheckCallReceived(CheckCallReceived checkCallReceived)", true)]
        public int SaveCheckCallReceived(string siteID, int sin, int clockNo, bool isDistress, int tcuMenuCode, string ccrDetail, out int outputCcrID, out string outputSiteID)
        {
            // The Obsolete attribute has error set to true, so any call to this overload fails to
            // compile. It sends the same inputs as the CheckCallBasic version but gets its results
            // back through InputOutput parameters instead of a result set.
            int res = -1;
            outputCcrID = 0;
            outputSiteID = siteID;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallReceived_Set"; // YOU CAN NO LONER CALL THIS FUNCTION
                        cmd.Parameters.Add("@receivedTime", System.Data.SqlDbType.DateTime).Value = (DateTime.Now);
                        cmd.Parameters.Add("@siteID", System.Data.SqlDbType.VarChar, 10).Value = siteID;
                        cmd.Parameters.Add("@sin", System.Data.SqlDbType.Int).Value = sin;
                        cmd.Parameters.Add("@clockNo", System.Data.SqlDbType.Int).Value = clockNo;
                        cmd.Parameters.Add("@isDistress", System.Data.SqlDbType.Int).Value = (isDistress) ? 1 : 0;
                        cmd.Parameters.Add("@tcuMenuCode", System.Data.SqlDbType.Int).Value = tcuMenuCode;
                        cmd.Parameters.Add("@ccrDetail", System.Data.SqlDbType.NVarChar, 150).Value = (string.IsNullOrEmpty(ccrDetail)) ? "" : ccrDetail;

                        SqlParameter ccrID = new SqlParameter("@outputCcrID", System.Data.SqlDbType.Int);
                        ccrID.Direction = System.Data.ParameterDirection.InputOutput;
                        ccrID.Value = 0;
                        cmd.Parameters.Add(ccrID);

                        SqlParameter outSiteID = new SqlParameter("@outputSiteID", System.Data.SqlDbType.Int);
                        outSiteID.Direction = System.Data.ParameterDirection.InputOutput;
                        outSiteID.Value = 0;
                        cmd.Parameters.Add(outSiteID);

                        cmd.ExecuteNonQuery();

                        outputSiteID = (string)outSiteID.Value;
                        outputCcrID = (int)ccrID.Value;

                        // Success here means the procedure wrote a positive received-record ID
                        // into @outputCcrID. Its seed of 0 otherwise leaves res at -1.
                        if (outputCcrID > 0)
                        {
                            res = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.SaveCheckCallReceived - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Records one received check call and writes the results back into checkCall. The first
        /// result set supplies the site ID and the new record ID. For distress calls, a second
        /// result set supplies anomaly settings, which are appended to checkCall.AnomalyDetails.
        /// Returns 0 when a positive record ID came back, -1 when it did not, and -99 on an
        /// exception.
        /// </summary>
        public int SaveCheckCallReceived(CheckCallBasic checkCall)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallReceived_Set";
                        // The received time is this machine's local clock at the moment of saving,
                        // not a time carried in checkCall.
                        cmd.Parameters.Add("@receivedTime", System.Data.SqlDbType.DateTime).Value = (DateTime.Now);
                        cmd.Parameters.Add("@siteID", System.Data.SqlDbType.VarChar, 10).Value = checkCall.SiteID;
                        cmd.Parameters.Add("@sin", System.Data.SqlDbType.Int).Value = checkCall.SIN;
                        cmd.Parameters.Add("@clockNo", System.Data.SqlDbType.Int).Value = checkCall.EmployeeClockNumber;
                        cmd.Parameters.Add("@isDistress", System.Data.SqlDbType.Int).Value = (checkCall.IsDistress) ? 1 : 0;
                        cmd.Parameters.Add("@tcuMenuCode", System.Data.SqlDbType.Int).Value = checkCall.TcuMenuCode;
                        // Detail is sent as it stands. A null string becomes a parameter with no
                        // value, which ADO.NET treats as not supplied, so the procedure's own
                        // default for @ccrDetail then applies.
                        cmd.Parameters.Add("@ccrDetail", System.Data.SqlDbType.NVarChar, 150).Value = checkCall.Detail;

                        SqlDataReader r = cmd.ExecuteReader();

                        if (r.Read())
                        {
                            // The site ID from the row replaces what the caller sent, so checkCall
                            // carries the database's form of the site after the call.
                            checkCall.SiteID = r.GetString(r.GetOrdinal("SiteID"));
                            int ccrID = r.GetInt32(r.GetOrdinal("CCR_ID"));
                            // An ID of 0 or less leaves res at -1 and CheckCallReceivedID
                            // unchanged, even though SiteID has already been replaced just above.
                            if (ccrID > 0)
                            {
                                checkCall.CheckCallReceivedID = ccrID;
                                res = 0;
                            }
                        }

                        // get the information for distress (duress) checkcalls
                        if (checkCall.IsDistress)
                        {
                            // The distress branch reads the second result set whether or not a
                            // positive ID came back, so anomaly rows can be added even when the
                            // method returns -1. FillCheckCallAnomalyDetails expects RSIT_ID as an
                            // integer column here.
                            r.NextResult();
                            FillCheckCallAnomalyDetails(checkCall.AnomalyDetails, r);
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Values already copied onto checkCall, including appended anomaly rows, stay in
                // place when this path is taken.
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.SaveCheckCallReceived - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// The result is 0 once the read completes and -99 after an exception. The anomaly rows
        /// are added to checkCall.AnomalyDetails.
        /// </summary>
        public int SaveCheckCallAnomaly(CheckCallBasic checkCall)
        {
            // Reads anomaly settings from a lookup procedure and appends each returned row to
            // checkCall.AnomalyDetails without clearing the list first, so calling twice adds the
            // rows twice.
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_itime_RSA2_GetAnomalyDetails";
                        // The extension code depends on IsDistress alone: a distress call sends
                        // "2060", and any other call sends "2061". This result set uses RSIT_Code
                        // as the site column, not the RSIT_ID read by the two Fill helpers below.
                        cmd.Parameters.Add("@extCode", System.Data.SqlDbType.VarChar, 5).Value = (checkCall.IsDistress) ? "2060" : "2061";

                        SqlDataReader r = cmd.ExecuteReader();

                        while (r.Read())
                        {
                            CheckCallAnomalyDetail anomalyDetail = new CheckCallAnomalyDetail();
                            anomalyDetail.SiteID = r.GetString(r.GetOrdinal("RSIT_Code"));
                            anomalyDetail.SiteName = r.GetString(r.GetOrdinal("RSIT_Name"));
                            anomalyDetail.AnomalyCode = r.GetString(r.GetOrdinal("EXT_Code"));
                            // Only an exact "Y" counts as true; "N", an empty string or a
                            // lowercase "y" all give false. A NULL column throws, which ends the
                            // read with -99 and keeps the rows already appended.
                            anomalyDetail.AnomalyRaise = (r.GetString(r.GetOrdinal("EXT_Raise")) == "Y") ? true : false;
                            anomalyDetail.AnomalyCritical = (r.GetString(r.GetOrdinal("EXT_Critical")) == "Y") ? true : false;

                            // trimmed so there is no whitespace on the text that was saved in the DB
                            anomalyDetail.AnomalyEmail1 = r.GetString(r.GetOrdinal("EXT_Email1")).Trim();
                            anomalyDetail.AnomalyEmail2 = r.GetString(r.GetOrdinal("EXT_Email2")).Trim();

                            // Rows go straight into the caller's list as they are read, so an
                            // exception part-way leaves the earlier rows in
                            // checkCall.AnomalyDetails.
                            checkCall.AnomalyDetails.Add(anomalyDetail);
                        }
                        r.Close();
                        res = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.SaveCheckCallAnomaly - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        public int DeleteCheckCallSchedule(int ccsID)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallSchedule_Delete";
                        cmd.Parameters.Add("@ccsID", System.Data.SqlDbType.Int).Value = ccsID;

                        SqlParameter resultVal = new SqlParameter("@outputResult", System.Data.SqlDbType.Int);
                        resultVal.Direction = System.Data.ParameterDirection.InputOutput;
                        // The output is seeded with 0, so a procedure that never assigns it
                        // reports success. If it comes back NULL, the (int) cast on DBNull throws
                        // and the method returns -99.
                        resultVal.Value = 0;
                        cmd.Parameters.Add(resultVal);

                        cmd.ExecuteNonQuery();

                        if ((int)resultVal.Value >= 0)
                        {
                            res = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.DeleteCheckCallSchedule - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Asks the database to build projected due times from startDateTime for
        /// numberOfDaysToProject days. It returns 0 as soon as the procedure finishes without an
        /// exception; no output value or row count is checked.
        /// </summary>
        public int BuildProjectedTimes(DateTime startDateTime, CheckCallSchedule ccs, int numberOfDaysToProject)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallSchedules_ProjectionBuild";
                        cmd.Parameters.Add("@startDateTime", System.Data.SqlDbType.DateTime).Value = startDateTime;
                        // A null schedule sends 0 as @ccsID in place of a schedule ID; how 0 is
                        // handled is up to the procedure.
                        if (ccs != null)
                        {
                            cmd.Parameters.Add("@ccsID", System.Data.SqlDbType.Int).Value = ccs.CheckCallScheduleID;
                        }
                        else
                        {
                            cmd.Parameters.Add("@ccsID", System.Data.SqlDbType.Int).Value = 0;
                        }
                        cmd.Parameters.Add("@projectionDayCount", System.Data.SqlDbType.Int).Value = numberOfDaysToProject;

                        cmd.ExecuteNonQuery();
                    }
                }
                // Placed after the using blocks, so it runs only when the procedure and the
                // connection disposal both finished without throwing.
                res = 0;
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.BuildProjectedTimes - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));

                // Besides the file log, a failure here also writes a row to Ixmemex_Error_Log.
                // That insert is not wrapped in a try, so its own failure leaves this method as an
                // exception.
                insertIxmemexError("BuildProjectedTimes");
            }

            return res;
        }

        /// <summary>
        /// Lists the projected check calls that count as missed at checkDateTime, and in one
        /// CheckCallsMissed object also returns the anomaly settings from a second result set. On
        /// an exception the object comes back with whatever rows were read, and the caller cannot
        /// tell a failure from an empty result.
        /// </summary>
        public CheckCallsMissed GetCheckCallsMissed(DateTime checkDateTime)
        {
            CheckCallsMissed res = new CheckCallsMissed();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallMissed_GetList";
                        cmd.Parameters.Add("@checkDateTime", System.Data.SqlDbType.DateTime).Value = checkDateTime;

                        SqlDataReader r = cmd.ExecuteReader();

                        while (r.Read())
                        {
                            CheckCallMissed checkCallMissed = new CheckCallMissed();
                            // CCP_ID is read as Int32 here but as Int64 in
                            // FillCheckCallProjectedDueTime. GetInt32 throws on a bigint column,
                            // so each reader's expected type must match what its own procedure
                            // returns.
                            checkCallMissed.ProjectedID              = r.GetInt32(r.GetOrdinal("CCP_ID"));
                            checkCallMissed.CheckCallScheduleID      = r.GetInt32(r.GetOrdinal("CCD_ID"));
                            // The site and employee columns are read by position, so the procedure
                            // must keep them as the third and fourth columns. ToString on a DBNull
                            // site gives an empty string.
                            checkCallMissed.SiteID                   = r[2].ToString();
                            // Parsing the text accepts any column type whose text is an integer. A
                            // NULL becomes "" and int.Parse throws, which ends the whole read and
                            // skips the anomaly result set.
                            checkCallMissed.EmpId                    = int.Parse(r[3].ToString());
                            res.CheckCalls.Add(checkCallMissed);
                        }

                        // get the anomaly details
                        r.NextResult();
                        // Anomaly rows for missed calls go through the Invoker helper, which reads
                        // RSIT_ID as a string column.
                        FillCheckCallAnomalyDetailsInvoker(res.AnomalyDetails, r);

                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetCheckCallsMissed - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Raises one anomaly through the procedure and returns the exception code it outputs when
        /// that code is positive. This overload sends an empty work-day code and no shift date.
        /// Every other outcome, including an exception, returns -1, whereas the longer overload
        /// returns -99 on an exception.
        /// </summary>
        public int CheckCallRaiseAnomoly(DateTime checkDateTime, CheckCallAnomalyDetail anomolyDetail, int clockNumber, string excDetail, long CCD_Id)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_itime_RSA2_RaiseAnomaly";
                        cmd.Parameters.Add("@extCode", System.Data.SqlDbType.VarChar, 5).Value = anomolyDetail.AnomalyCode;
                        cmd.Parameters.Add("@excClockNo", System.Data.SqlDbType.Int).Value = clockNumber;
                        // The terminal is sent as an empty string, and AnomalyRaise and
                        // AnomalyCritical become "Y" or an empty string rather than "N".
                        cmd.Parameters.Add("@excTerminal", System.Data.SqlDbType.Char, 5).Value = @"";
                        cmd.Parameters.Add("@excDateTime", System.Data.SqlDbType.DateTime).Value = checkDateTime;
                        cmd.Parameters.Add("@excRaise", System.Data.SqlDbType.Char, 1).Value = (anomolyDetail.AnomalyRaise) ? "Y" : "";
                        cmd.Parameters.Add("@excCritical", System.Data.SqlDbType.Char, 1).Value = (anomolyDetail.AnomalyCritical) ? "Y" : "";
                        cmd.Parameters.Add("@excDetail", System.Data.SqlDbType.VarChar, 50).Value = excDetail;
                        // Size is ignored for fixed-length types such as BigInt, so the 5 does not
                        // limit the value sent.
                        cmd.Parameters.Add("@CCD_Id", System.Data.SqlDbType.BigInt, 5).Value = CCD_Id;
                        cmd.Parameters.Add("@excWKDCode", System.Data.SqlDbType.Char, 10).Value = @"";
                        // A C# null, unlike DBNull.Value, makes ADO.NET send no value for
                        // @excShiftDate, so the procedure's own default applies.
                        cmd.Parameters.Add("@excShiftDate", System.Data.SqlDbType.DateTime).Value = null;

                        SqlParameter resultVal = new SqlParameter("@outputExcCode", System.Data.SqlDbType.Int);
                        resultVal.Direction = System.Data.ParameterDirection.InputOutput;
                        resultVal.Value = 0;
                        cmd.Parameters.Add(resultVal);

                        cmd.ExecuteNonQuery();

                        // The output is seeded with 0, and a code of 0 or less leaves the result
                        // at -1. For example, if the procedure outputs 345, the method returns
                        // 345.
                        int excCode = (int)resultVal.Value;
                        if (excCode > 0)
                        {
                            res = excCode;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // res is not changed here, so an exception returns -1, the same value as a
                // non-positive code. The log line adds CCD_Id so the failing call can be traced.
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.MissedCheckCallRaiseAnomoly - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss") + " - CCD_Id = " + CCD_Id.ToString());
            }
            return res;
        }

        /// <summary>
        /// Uses the same procedure and result rule as the shorter overload, but passes the caller's
        /// work-day code and shift date, and returns -99 when an exception is caught.
        /// </summary>
        public int CheckCallRaiseAnomoly(DateTime checkDateTime, CheckCallAnomalyDetail anomolyDetail, int clockNumber, string excDetail, long CCD_Id, string WKDCode, DateTime ShiftDate)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_itime_RSA2_RaiseAnomaly";
                        cmd.Parameters.Add("@extCode", System.Data.SqlDbType.VarChar, 5).Value = anomolyDetail.AnomalyCode;
                        cmd.Parameters.Add("@excClockNo", System.Data.SqlDbType.Int).Value = clockNumber;
                        cmd.Parameters.Add("@excTerminal", System.Data.SqlDbType.Char, 5).Value = @"";
                        cmd.Parameters.Add("@excDateTime", System.Data.SqlDbType.DateTime).Value = checkDateTime;
                        cmd.Parameters.Add("@excRaise", System.Data.SqlDbType.Char, 1).Value = (anomolyDetail.AnomalyRaise) ? "Y" : "";
                        cmd.Parameters.Add("@excCritical", System.Data.SqlDbType.Char, 1).Value = (anomolyDetail.AnomalyCritical) ? "Y" : "";
                        cmd.Parameters.Add("@excDetail", System.Data.SqlDbType.VarChar, 50).Value = excDetail;
                        cmd.Parameters.Add("@CCD_Id", System.Data.SqlDbType.BigInt, 5).Value = CCD_Id;
                        cmd.Parameters.Add("@excWKDCode", System.Data.SqlDbType.Char, 10).Value = WKDCode;
                        cmd.Parameters.Add("@excShiftDate", System.Data.SqlDbType.DateTime).Value = ShiftDate;

                        SqlParameter resultVal = new SqlParameter("@outputExcCode", System.Data.SqlDbType.Int);
                        resultVal.Direction = System.Data.ParameterDirection.InputOutput;
                        resultVal.Value = 0;
                        cmd.Parameters.Add(resultVal);

                        cmd.ExecuteNonQuery();

                        // need this for the Alert Table Data
                        int excCode = (int)resultVal.Value;
                        if (excCode > 0)
                        {
                            res = excCode;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.MissedCheckCallRaiseAnomoly - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Passes a received time, clock number and exception code to the procedure and returns the
        /// row count that ExecuteNonQuery reports.
        /// </summary>
        public int CheckCallReceivedUpdateDueTimes(DateTime checkDateTime, int clockNumber, int excCode)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_itime_RSA2_CheckCallReceived_UpdateDueTimes";
                        cmd.Parameters.Add("@clockNo", System.Data.SqlDbType.Int).Value = clockNumber;
                        cmd.Parameters.Add("@receivedTime", System.Data.SqlDbType.DateTime).Value = checkDateTime;
                        cmd.Parameters.Add("@EXCcode", System.Data.SqlDbType.Int).Value = excCode;

                        // ExecuteNonQuery gives -1 when the procedure reports no row counts, so -1
                        // here does not by itself mean failure; -99 marks an exception.
                        res = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.CheckCallReceivedUpdateDueTimes - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        public int MissedCheckCallMarkAsProcessed(CheckCallMissed missedCall)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallMissed_SetProcessed";
                        cmd.Parameters.Add("@ccpID", System.Data.SqlDbType.Int).Value = missedCall.ProjectedID;

                        SqlParameter recordCount = new SqlParameter("@recordCount", System.Data.SqlDbType.Int);
                        recordCount.Direction = System.Data.ParameterDirection.InputOutput;
                        recordCount.Value = 0;
                        cmd.Parameters.Add(recordCount);

                        cmd.ExecuteNonQuery();

                        // The output is seeded with 0, so a procedure that does not assign it
                        // gives -1. For example, a record count of 1 gives 0, and 0 gives -1; a
                        // NULL count makes the cast throw and gives -99.
                        if ((int)recordCount.Value > 0)
                        {
                            res = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.MissedCallMarkAsProcessed - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Loads the projected due times for a site, one object per kept row, and never returns
        /// null. An exception returns whatever was collected before it.
        /// </summary>
        public CheckCallProjectedDueTimeCollection GetCheckCallProjectedDueTimes(string siteID)
        {
            CheckCallProjectedDueTimeCollection res = new CheckCallProjectedDueTimeCollection();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallProjectedDueTimesForSite_Get";
                        cmd.Parameters.Add("@siteID", System.Data.SqlDbType.VarChar, 10).Value = siteID;

                        SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);

                        while (r.Read())
                        {
                            CheckCallProjectedDueTime projectedDueTime = new CheckCallProjectedDueTime();
                            // A row whose CCP_ID is 0 or less makes the helper return false, and
                            // that row is left out of the collection.
                            if (FillCheckCallProjectedDueTime(projectedDueTime, r))
                            {
                                res.Add(projectedDueTime);
                            }
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetCheckCallProjectedDueTimes - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Hands an email to a database procedure with the given profile, recipients, subject and
        /// body. Returns 0 once the procedure runs without an exception and -99 otherwise; the log
        /// line names the profile.
        /// </summary>
        public int DbEmailSend(string profile, string recipients,
            string subject, string bodytext)
        {
            int res = -1;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;

                        cmd.CommandText = "welrobex_rsa_DbEmail_Send";
                        cmd.Parameters.Add("@profile", System.Data.SqlDbType.NVarChar, 256).Value = profile;
                        // A size of -1 maps to nvarchar(max), so recipient lists and body text are
                        // sent without a fixed length, while profile and subject have set sizes.
                        cmd.Parameters.Add("@sendTo", System.Data.SqlDbType.NVarChar, -1).Value = recipients;
                        cmd.Parameters.Add("@subjectText", System.Data.SqlDbType.NVarChar, 200).Value = subject;
                        cmd.Parameters.Add("@bodyText", System.Data.SqlDbType.NVarChar, -1).Value = bodytext;

                        cmd.ExecuteNonQuery();
                        res = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    string.Format(@"!Exception in DAL_CheckCalls.DbEmailSend using profile_name {0}", profile) +  @" - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Always returns a CheckCallDetail: the database version when GetCheckCallDetail returns
        /// one, or one built from the basic call otherwise.
        /// </summary>
        public CheckCallDetail GetCheckCallDetails(CheckCallBasic checkCallBasic)
        {
            // look for any details
            CheckCallDetail checkCallDetail = GetCheckCallDetail(checkCallBasic.CheckCallReceivedID);

            // if there are no details to return, copy certain values from the basic CC so that we can at least have
            // something printed
            if (checkCallDetail == null)
            {
                // The fallback copies only these six values; SiteID, SiteName, EmployeeName,
                // SiteContactID and the received time keep their defaults. It is also used when
                // GetCheckCallDetail hit an exception before reading a row, because that method
                // then returns null.
                checkCallDetail = new CheckCallDetail();
                checkCallDetail.CheckCallReceivedID     = checkCallBasic.CheckCallReceivedID;
                checkCallDetail.Detail                  = checkCallBasic.Detail;
                checkCallDetail.EmployeeClockNumber     = checkCallBasic.EmployeeClockNumber;
                checkCallDetail.IsDistress              = checkCallBasic.IsDistress;
                checkCallDetail.SIN                     = checkCallBasic.SIN;
                checkCallDetail.TcuMenuCode             = checkCallBasic.TcuMenuCode;
            }

            return checkCallDetail;
        }
        /// <summary>
        /// Reads the full detail of one received check call, including site, employee and contact
        /// columns. Returns null when no row comes back or when the exception happens before the
        /// row is read.
        /// </summary>
        public CheckCallDetail GetCheckCallDetail(int ccrID)
        {
            CheckCallDetail res = null;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_rsa_CheckCallReceived_GetDetail";
                        cmd.Parameters.Add("@ccrID", System.Data.SqlDbType.Int).Value = ccrID;

                        SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);

                        if (r.Read())
                        {
                            // res is created before its columns are read, so a NULL in any column
                            // read by GetString or GetInt32 throws part-way and the partly filled
                            // object is returned, not null.
                            res = new CheckCallDetail();
                            res.CheckCallReceivedID     = r.GetInt32(r.GetOrdinal("CCR_ID"));
                            res.RecievedTime            = r.GetDateTime(r.GetOrdinal("CCR_ReceivedTime"));
                            res.SIN                     = r.GetInt32(r.GetOrdinal("CCR_SIN"));
                            res.TcuMenuCode             = r.GetInt32(r.GetOrdinal("CCR_TcuMenuCode"));
                            // Only a stored 1 counts as distress; 0 or any other number gives
                            // false.
                            res.IsDistress              = (r.GetInt32(r.GetOrdinal("CCR_IsDistress")) == 1) ? true : false;
                            res.Detail                  = r.GetString(r.GetOrdinal("CCR_Detail"));
                            res.SiteID                  = r.GetString(r.GetOrdinal("RSIT_ID"));
                            res.SiteName                = r.GetString(r.GetOrdinal("RSIT_Name"));
                            res.EmployeeClockNumber     = r.GetInt32(r.GetOrdinal("CCR_ClockNo"));
                            res.EmployeeName            = r.GetString(r.GetOrdinal("EMP_Name"));
                            res.SiteContactID           = r.GetInt32(r.GetOrdinal("SiteContactID"));
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetCheckCallDetail - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Looks up an employee's name by clock number. Returns null when there is no row or when
        /// an exception occurs before the row is read.
        /// </summary>
        public EmployeeDetail GetEmployeeDetail(int clockNo)
        {
            EmployeeDetail res = null;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = this.Timeout;
                        cmd.Connection = conn;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "welrobex_itime_RSA2_GetEmployeeDetail";
                        cmd.Parameters.Add("@ClockNo", System.Data.SqlDbType.Int).Value = clockNo;

                        SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);

                        if (r.Read())
                        {
                            // As in GetCheckCallDetail, the object exists before EMP_Name is read,
                            // so a NULL name returns an EmployeeDetail whose name was never set.
                            res = new EmployeeDetail();
                            res.EmployeeName            = r.GetString(r.GetOrdinal("EMP_Name"));
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.GetEmployeeDetail - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }


        #region "Private Methods"

        /// <summary>
        /// Writes the schedule row on the caller's connection and transaction. Returns 0 and
        /// updates ccs.CheckCallScheduleID when the procedure outputs a positive ID, -1 otherwise,
        /// and -99 on an exception. It must run after SaveTemporalExpression when both are saved,
        /// because it sends the expression ID as it currently stands on ccs.
        /// </summary>
        private int SaveCheckCallSchedule(CheckCallSchedule ccs, SqlConnection dbConnection, SqlTransaction sqlTrans)
        {
            int res = -1;

            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandTimeout = this.Timeout;

                    // transactions are probably not required for this piece, but I did it anyway.
                    cmd.Connection = dbConnection;
                    // Setting the transaction is needed: SqlCommand will not execute on a
                    // connection with a pending local transaction unless its Transaction property
                    // refers to that transaction.
                    cmd.Transaction = sqlTrans;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "welrobex_rsa_CheckCallSchedule_Set";
                    cmd.Parameters.Add("@ccsID", System.Data.SqlDbType.Int).Value = ccs.CheckCallScheduleID;
                    cmd.Parameters.Add("@ccsName", System.Data.SqlDbType.NVarChar, 50).Value = ccs.Name;
                    cmd.Parameters.Add("@ccsEnabled", System.Data.SqlDbType.Int).Value = (ccs.Enabled) ? 1 : 0;
                    cmd.Parameters.Add("@ccsPublicHolidayMode", System.Data.SqlDbType.Int).Value = ((int)ccs.PublicHolidayMode);
                    cmd.Parameters.Add("@ccsToleranceEarly", System.Data.SqlDbType.Int).Value = ccs.ToleranceEarly;
                    cmd.Parameters.Add("@ccsToleranceLate", System.Data.SqlDbType.Int).Value = ccs.ToleranceLate;
                    cmd.Parameters.Add("@txprID", System.Data.SqlDbType.Int).Value = ccs.TemporalExpression.TemporalExpressionID;
                    cmd.Parameters.Add("@siteID", System.Data.SqlDbType.VarChar, 10).Value = ccs.SiteID;
                    // The username sent is this instance's Username property: "n/a" unless a
                    // caller changed it, or "" if it was set to null or empty.
                    cmd.Parameters.Add("@userName", System.Data.SqlDbType.VarChar, 20).Value = this.Username;

                    SqlParameter outputCcsID = new SqlParameter("@outputCcsID", System.Data.SqlDbType.Int);
                    outputCcsID.Direction = System.Data.ParameterDirection.InputOutput;
                    outputCcsID.Value = 0;
                    cmd.Parameters.Add(outputCcsID);

                    cmd.ExecuteNonQuery();

                    // A positive ID is written back to ccs, which is how the caller sees the ID
                    // the procedure assigned. For example, an output of 812 sets
                    // CheckCallScheduleID to 812 and returns 0. A NULL output makes the cast throw
                    // and gives -99.
                    int outCcsID = (int)outputCcsID.Value;
                    if (outCcsID > 0)
                    {
                        ccs.CheckCallScheduleID = outCcsID;
                        res = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.SaveCheckCallSchedule - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            return res;
        }

        /// <summary>
        /// Writes the temporal expression on the caller's transaction and stamps txpr.DateModified
        /// before sending. On a positive output ID it stores the ID in txpr.TemporalExpressionID
        /// and returns 0; a non-positive ID gives -1 and an exception gives -99.
        /// </summary>
        private int SaveTemporalExpression(TemporalExpression txpr, SqlConnection dbConnection, SqlTransaction sqlTrans)
        {
            int res = -1;

            try
            {
                // make a dummy date, because we can't pass a Time without a Date (this dummy date is ignored)
                DateTime dummyDate = new DateTime(1900, 1, 1);

                // update the date modified value here so that we don't later have to reset the modified flag
                txpr.DateModified = DateTime.Now;

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandTimeout = this.Timeout;

                    // transactions are probably not required for this piece, but I did it anyway.
                    cmd.Connection = dbConnection;
                    // As in the schedule save, the command must carry the open transaction or
                    // execution throws.
                    cmd.Transaction = sqlTrans;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "welrobex_rsa_TemporalExpression_Set";
                    cmd.Parameters.Add("@txprID", System.Data.SqlDbType.Int).Value = txpr.TemporalExpressionID;
                    cmd.Parameters.Add("@freqType", System.Data.SqlDbType.Int).Value = ((int)txpr.FreqType);
                    cmd.Parameters.Add("@freqInterval", System.Data.SqlDbType.Int).Value = txpr.FreqInterval;
                    cmd.Parameters.Add("@freqSubdayType", System.Data.SqlDbType.Int).Value = (int)txpr.FreqSubdayType;
                    cmd.Parameters.Add("@freqSubdayInterval", System.Data.SqlDbType.Int).Value = txpr.FreqSubdayInterval;
                    cmd.Parameters.Add("@freqRelativeInterval", System.Data.SqlDbType.Int).Value = txpr.FreqRelativeInterval;
                    cmd.Parameters.Add("@freqRecurrenceFactor", System.Data.SqlDbType.Int).Value = txpr.FreqRecurrenceFactor;
                    cmd.Parameters.Add("@activeStartDate", System.Data.SqlDbType.DateTime).Value = txpr.ActiveStartDate;
                    // The time-of-day TimeSpan is added to the dummy date to make a DateTime, so
                    // an ActiveStartTime of 08:30 is sent as 08:30 on that date.
                    // FillTemporalExpression keeps only TimeOfDay on the way back, so the date
                    // part never reaches the object.
                    cmd.Parameters.Add("@activeStartTime", System.Data.SqlDbType.DateTime).Value = (dummyDate).Add(txpr.ActiveStartTime);
                    cmd.Parameters.Add("@activeEndDate", System.Data.SqlDbType.DateTime).Value = txpr.ActiveEndDate;
                    cmd.Parameters.Add("@activeEndTime", System.Data.SqlDbType.DateTime).Value = (dummyDate).Add(txpr.ActiveEndTime);

                    SqlParameter outputTxprID = new SqlParameter("@outputTxprID", System.Data.SqlDbType.Int);
                    outputTxprID.Direction = System.Data.ParameterDirection.InputOutput;
                    outputTxprID.Value = 0;
                    cmd.Parameters.Add(outputTxprID);

                    cmd.ExecuteNonQuery();

                    // The output is seeded with 0, so the method returns 0 only if the procedure
                    // assigns a positive ID.
                    int outTxprID = (int)outputTxprID.Value;
                    if (outTxprID > 0)
                    {
                        txpr.TemporalExpressionID = outTxprID;
                        res = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                res = -99;
                welrobex.Diagnostics.WelrobexDiagnostics.LogException(ex,
                    @"!Exception in DAL_CheckCalls.SaveTemporalExpression - " + (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));

            }

            return res;
        }

        // a manual message inserted into the error log (could be a job, task or something else)
        public void insertIxmemexError(string Message)
        {
            // Writes one row to the error-log table. Unlike most methods here it has no catch, so
            // any failure to connect or insert is thrown to the caller, and BuildProjectedTimes
            // calls it from inside its own catch.
            using (SqlConnection sqlConn = new SqlConnection(ConnectionString))
            {
                // The VALUES list is positional, so the seven values must match the column order
                // of Ixmemex_Error_Log exactly.
                using (SqlCommand sqlCmd = new SqlCommand(@"INSERT INTO Ixmemex_Error_Log VALUES(@cel_log_time,@cel_source,@cel_number,@cel_message,@empty1,@empty2,@empty3)", sqlConn))
                {
                    sqlCmd.CommandTimeout = this.Timeout;
                    // The log time is sent as a string in yyyy/MM/dd HH:mm:ss form, because
                    // AddWithValue takes its type from the string; the column's own type decides
                    // how the server converts it. Source and number are fixed text, and the
                    // message wraps the method name passed in.
                    sqlCmd.Parameters.AddWithValue("@cel_log_time", (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss"));
                    sqlCmd.Parameters.AddWithValue("@cel_source", "Invoker Service (Scheduler)");
                    sqlCmd.Parameters.AddWithValue("@cel_number", "4001");
                    sqlCmd.Parameters.AddWithValue("@cel_message", "Method " + Message + " has encountered a problem");
                    sqlCmd.Parameters.AddWithValue("@empty1", DBNull.Value);
                    sqlCmd.Parameters.AddWithValue("@empty2", DBNull.Value);
                    sqlCmd.Parameters.AddWithValue("@empty3", DBNull.Value);

                    // The connection is opened only after the parameters are built, so it is held
                    // just for the insert; the using block would also close it.
                    sqlConn.Open();
                    sqlCmd.ExecuteNonQuery();
                    if (sqlConn.State == System.Data.ConnectionState.Open)
                    {
                        sqlConn.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Maps the current reader row onto a schedule and returns true only when the row also
        /// holds a usable temporal expression (TXPR_ID above 0). The schedule fields are set either
        /// way, but the TemporalExpression property is assigned only on success.
        /// </summary>
        private bool FillCheckCallSchedule(CheckCallSchedule checkCallSchedule, SqlDataReader sdr)
        {
            bool res = false;

            checkCallSchedule.CheckCallScheduleID       = sdr.GetInt32(sdr.GetOrdinal("CCS_ID"));
            checkCallSchedule.SiteID                    = sdr.GetString(sdr.GetOrdinal("RSIT_ID"));
            checkCallSchedule.Name                      = sdr.GetString(sdr.GetOrdinal("CCS_Name"));
            // Only 1 maps to enabled; 0 or any other number means disabled.
            checkCallSchedule.Enabled                   = (sdr.GetInt32(sdr.GetOrdinal("CCS_Enabled")) == 1) ? true : false;
            checkCallSchedule.ToleranceEarly            = sdr.GetInt32(sdr.GetOrdinal("CCS_ToleranceEarly"));
            checkCallSchedule.ToleranceLate             = sdr.GetInt32(sdr.GetOrdinal("CCS_ToleranceLate"));
            // Enum.ToObject does not check the value, so an integer with no matching member still
            // gives a PublicHolidayMode that holds that number.
            checkCallSchedule.PublicHolidayMode         = (CheckCallSchedulePublicHolidayMode)Enum.ToObject
                                                                (typeof(CheckCallSchedulePublicHolidayMode), sdr.GetInt32(sdr.GetOrdinal("CCS_PublicHolidayMode")));
            // .Date drops the time, so the created and modified stamps keep only the day; a value
            // of 14:20 on some day reads back as midnight of that day.
            checkCallSchedule.DateCreated               = sdr.GetDateTime(sdr.GetOrdinal("CCS_Created")).Date;
            checkCallSchedule.DateModified              = sdr.GetDateTime(sdr.GetOrdinal("CCS_Modified")).Date;
            checkCallSchedule.VersionNumber             = sdr.GetInt32(sdr.GetOrdinal("CCS_Version"));

            // get the temporal exprassion data on its own
            TemporalExpression txpr = new TemporalExpression();
            // The expression columns come from the same row, so each procedure read through this
            // helper must return the TXPR_ and freq_ columns alongside the CCS_ ones.
            if (FillTemporalExpression(txpr, sdr))
            {
                checkCallSchedule.TemporalExpression = txpr;
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Reads the expression columns only when TXPR_ID is positive. Otherwise only the ID is
        /// set, the other fields keep the object's defaults, and returning false tells the caller
        /// the row has no usable expression.
        /// </summary>
        private bool FillTemporalExpression(TemporalExpression txpr, SqlDataReader sdr)
        {
            bool res = false;

            txpr.TemporalExpressionID = sdr.GetInt32(sdr.GetOrdinal("TXPR_ID"));
            if (txpr.TemporalExpressionID > 0)
            {
                txpr.FreqType = (FreqTypes)Enum.ToObject(typeof(FreqTypes), sdr.GetInt32(sdr.GetOrdinal("freq_type")));
                txpr.FreqInterval = sdr.GetInt32(sdr.GetOrdinal("freq_interval"));
                txpr.FreqSubdayType = (FreqSubdayTypes)Enum.ToObject(typeof(FreqSubdayTypes), sdr.GetInt32(sdr.GetOrdinal("freq_subday_type")));
                txpr.FreqSubdayInterval = sdr.GetInt32(sdr.GetOrdinal("freq_subday_interval"));
                txpr.FreqRelativeInterval = sdr.GetInt32(sdr.GetOrdinal("freq_relative_interval"));
                txpr.FreqRecurrenceFactor = sdr.GetInt32(sdr.GetOrdinal("freq_recurrence_factor"));

                // This seemed like the easiest way to do it
                txpr.ActiveStartDate = sdr.GetDateTime(sdr.GetOrdinal("active_start_date")).Date;
                // Start and end times come back as full datetimes and only TimeOfDay is kept,
                // matching the dummy date added when saving; the two date columns keep only .Date.
                txpr.ActiveStartTime = sdr.GetDateTime(sdr.GetOrdinal("active_start_time")).TimeOfDay;
                txpr.ActiveEndDate = sdr.GetDateTime(sdr.GetOrdinal("active_end_date")).Date;
                txpr.ActiveEndTime = sdr.GetDateTime(sdr.GetOrdinal("active_end_time")).TimeOfDay;

                txpr.DateCreated = sdr.GetDateTime(sdr.GetOrdinal("TXPR_Created")).Date;
                txpr.DateModified = sdr.GetDateTime(sdr.GetOrdinal("TXPR_Modified")).Date;
                txpr.VersionNumber = sdr.GetInt32(sdr.GetOrdinal("TXPR_Version"));
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Maps one reader row onto a projected due time. Returns false, with the other fields left
        /// unset, when CCP_ID is 0 or less. CCP_ID is read as a 64-bit value, so the procedure must
        /// return it as bigint.
        /// </summary>
        private bool FillCheckCallProjectedDueTime(CheckCallProjectedDueTime duetime, SqlDataReader sdr)
        {
            bool res = false;

            duetime.ProjectedID = sdr.GetInt64(sdr.GetOrdinal("CCP_ID"));
            if (duetime.ProjectedID > 0)
            {
                duetime.CheckCallScheduleID = sdr.GetInt32(sdr.GetOrdinal("CCS_ID"));
                duetime.ReceivedID = sdr.GetInt32(sdr.GetOrdinal("CCR_ID"));
                duetime.TemporalExpressionID = sdr.GetInt32(sdr.GetOrdinal("TXPR_ID"));
                duetime.DueTime = sdr.GetDateTime(sdr.GetOrdinal("DueTime"));
                duetime.DueTimeEarly = sdr.GetDateTime(sdr.GetOrdinal("DueTimeEarly"));
                duetime.DueTimeLate = sdr.GetDateTime(sdr.GetOrdinal("DueTimeLate"));

                res = true;
            }
            return res;
        }

        /// <summary>
        /// Appends every remaining row of the current result set to anomalyDetails without clearing
        /// the list first; the distress branch of SaveCheckCallReceived uses it.
        /// </summary>
        private void FillCheckCallAnomalyDetails(List<CheckCallAnomalyDetail> anomalyDetails, SqlDataReader sdr)
        {
            while (sdr.Read())
            {
                CheckCallAnomalyDetail anomalyDetail = new CheckCallAnomalyDetail();
                // RSIT_ID is read as an integer and turned into text, so site 42 becomes "42".
                // This is the only difference from FillCheckCallAnomalyDetailsInvoker; both trim
                // the two email columns.
                anomalyDetail.SiteID = sdr.GetInt32(sdr.GetOrdinal("RSIT_ID")).ToString();
                anomalyDetail.SiteName = sdr.GetString(sdr.GetOrdinal("RSIT_Name"));
                anomalyDetail.AnomalyCode = sdr.GetString(sdr.GetOrdinal("EXT_Code"));
                anomalyDetail.AnomalyRaise = (sdr.GetString(sdr.GetOrdinal("EXT_Raise")) == "Y") ? true : false;
                anomalyDetail.AnomalyCritical = (sdr.GetString(sdr.GetOrdinal("EXT_Critical")) == "Y") ? true : false;

                anomalyDetail.AnomalyEmail1 = sdr.GetString(sdr.GetOrdinal("EXT_Email1")).Trim();
                anomalyDetail.AnomalyEmail2 = sdr.GetString(sdr.GetOrdinal("EXT_Email2")).Trim();

                anomalyDetails.Add(anomalyDetail);
            }
        }

        /// <summary>
        /// Uses the same mapping as FillCheckCallAnomalyDetails, except that RSIT_ID is read
        /// directly as a string. GetString throws InvalidCastException on an integer column, so
        /// each helper must be paired with a procedure whose RSIT_ID type matches;
        /// GetCheckCallsMissed uses this one.
        /// </summary>
        private void FillCheckCallAnomalyDetailsInvoker(List<CheckCallAnomalyDetail> anomalyDetails, SqlDataReader sdr)
        {
            while (sdr.Read())
            {
                CheckCallAnomalyDetail anomalyDetail = new CheckCallAnomalyDetail();
                anomalyDetail.SiteID            = sdr.GetString(sdr.GetOrdinal("RSIT_ID"));
                anomalyDetail.SiteName          = sdr.GetString(sdr.GetOrdinal("RSIT_Name"));
                anomalyDetail.AnomalyCode       = sdr.GetString(sdr.GetOrdinal("EXT_Code"));
                anomalyDetail.AnomalyRaise      = (sdr.GetString(sdr.GetOrdinal("EXT_Raise")) == "Y") ? true : false;
                anomalyDetail.AnomalyCritical   = (sdr.GetString(sdr.GetOrdinal("EXT_Critical")) == "Y") ? true : false;

                anomalyDetail.AnomalyEmail1     = sdr.GetString(sdr.GetOrdinal("EXT_Email1")).Trim();
                anomalyDetail.AnomalyEmail2     = sdr.GetString(sdr.GetOrdinal("EXT_Email2")).Trim();

                anomalyDetails.Add(anomalyDetail);
            }
        }
        #endregion

    }
}
