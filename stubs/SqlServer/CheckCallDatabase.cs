// Stand-in for SQL Server and the check-call database: the statements and stored procedures that
// the library calls, computed from the data it keeps. Anything else is answered with an error.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>An error the stand-in reports to the client as a SQL Server error.</summary>
    public sealed class StubSqlException : Exception
    {
        public StubSqlException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    internal sealed class ResultSet
    {
        public ResultSet(params (string Name, Type Type)[] columns)
        {
            Columns = columns;
        }

        public (string Name, Type Type)[] Columns { get; }
        public List<object[]> Rows { get; } = new List<object[]>();
    }

    internal sealed class CallResult
    {
        public List<ResultSet> Sets { get; } = new List<ResultSet>();
        public Dictionary<string, int> Outputs { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public long? RowCount { get; set; }
    }

    public sealed class CheckCallDatabase
    {
        private const string RsaConfigBatch =
            "IF EXISTS (select * from dbo.sysobjects where id = object_id(N'[dbo].[RSA_Config]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) " +
            "begin SELECT RSA_Key, RSA_Value FROM RSA_Config end";
        private static readonly Regex DbxSelect = new Regex(@"^\s*SELECT\s+DBX_Value\s+FROM\s+DBXConfig\s+WHERE\s+DBX_Key\s*=\s*'([^']*)'\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ErrorLogInsert = new Regex(@"^\s*INSERT\s+INTO\s+Ixmemex_Error_Log\s+VALUES\s*\(([^)]*)\)\s*$", RegexOptions.IgnoreCase);

        private readonly TextWriter _log;
        private readonly Dictionary<string, Func<Params, CallResult>> _procedures;

        public CheckCallDatabase(CheckCallData data, TextWriter log)
        {
            Data = data;
            _log = log;
            _procedures = new Dictionary<string, Func<Params, CallResult>>(StringComparer.OrdinalIgnoreCase)
            {
                ["welrobex_rsa_TemporalExpression_Set"] = SetExpression,
                ["welrobex_rsa_CheckCallSchedule_Set"] = SetSchedule,
                ["welrobex_rsa_CheckCallSchedulesForSite_Get"] = p => Schedules(s => Same(s.SiteId, p.Str("@siteID"))),
                ["welrobex_rsa_CheckCallSchedule_Get"] = p => Schedules(s => s.Id == p.Int("@ccsID")),
                ["welrobex_rsa_CheckCallSchedule_Delete"] = DeleteSchedule,
                ["welrobex_rsa_CheckCallSchedules_ProjectionBuild"] = BuildProjection,
                ["welrobex_rsa_CheckCallProjectedDueTimesForSite_Get"] = DueTimesForSite,
                ["welrobex_itime_RSA2_GetAnomalyDetails"] = p => WithSets(AnomalySettingsSet(p.Str("@extCode"), "RSIT_Code")),
                ["welrobex_itime_RSA2_RaiseAnomaly"] = RaiseAnomaly,
                ["welrobex_itime_RSA2_CheckCallReceived_UpdateDueTimes"] = MarkDueTimesReceived,
                ["welrobex_rsa_CheckCallMissed_GetList"] = MissedList,
                ["welrobex_rsa_CheckCallMissed_SetProcessed"] = SetProcessed,
                ["welrobex_rsa_DbEmail_Send"] = SendMail,
            };
        }

        /// <summary>The data now; a rolled-back transaction replaces it with the copy taken at its start.</summary>
        public CheckCallData Data { get; internal set; }

        internal CallResult ExecuteBatch(string sql)
        {
            CallResult result = new CallResult();
            Match dbx = DbxSelect.Match(sql);
            if (dbx.Success)
            {
                if (Data.DBXConfig == null)
                {
                    throw new StubSqlException(208, "Invalid object name 'DBXConfig'.");
                }
                ResultSet set = new ResultSet(("DBX_Value", typeof(string)));
                set.Rows.AddRange(Data.DBXConfig.Where(kv => Same(kv.Key, dbx.Groups[1].Value)).Select(kv => new object[] { kv.Value }));
                result.Sets.Add(set);
            }
            else if (Regex.Replace(sql, @"\s+", " ").Trim() == RsaConfigBatch)
            {
                if (Data.RSA_Config != null)
                {
                    ResultSet set = new ResultSet(("RSA_Key", typeof(string)), ("RSA_Value", typeof(string)));
                    set.Rows.AddRange(Data.RSA_Config.Select(kv => new object[] { kv.Key, kv.Value }));
                    result.Sets.Add(set);
                }
            }
            else
            {
                throw new StubSqlException(50000, "The SQL Server stand-in does not serve this statement: " + sql);
            }
            return result;
        }

        /// <summary>sp_executesql: the parameterised statement with its named values.</summary>
        internal CallResult ExecuteStatement(string statement, Dictionary<string, object> values)
        {
            Match insert = ErrorLogInsert.Match(statement ?? "");
            if (!insert.Success)
            {
                throw new StubSqlException(50000, "The SQL Server stand-in does not serve this statement: " + statement);
            }
            Params p = new Params("sp_executesql", values);
            // Each entry of the VALUES list is looked up as a parameter name, so a literal value
            // there fails with error 201 here, while SQL Server accepts literals in an INSERT.
            List<string> row = insert.Groups[1].Value.Split(',').Select(name => p[name.Trim()]?.ToString()).ToList();
            if (row.Count != 7)
            {
                throw new StubSqlException(213, "Column name or number of supplied values does not match table definition.");
            }
            Data.ErrorLog.Add(row);
            Log("error log row added: {0}", string.Join(", ", row.Where(v => v != null)));
            return new CallResult { RowCount = 1 };
        }

        internal CallResult ExecuteProcedure(string name, Dictionary<string, object> values)
        {
            if (!_procedures.TryGetValue(name, out Func<Params, CallResult> procedure))
            {
                throw new StubSqlException(2812, string.Format("Could not find stored procedure '{0}'.", name));
            }
            return procedure(new Params(name, values));
        }

        private CallResult SetExpression(Params p)
        {
            DateTime now = DateTime.Now;
            ExpressionRow row = Data.TemporalExpressions.Find(x => x.Id == p.Int("@txprID"));
            if (row == null)
            {
                row = new ExpressionRow { Id = Data.TemporalExpressions.Select(x => x.Id).DefaultIfEmpty().Max() + 1, Created = now };
                Data.TemporalExpressions.Add(row);
            }
            row.FreqType = p.Int("@freqType");
            row.FreqInterval = p.Int("@freqInterval");
            row.FreqSubdayType = p.Int("@freqSubdayType");
            row.FreqSubdayInterval = p.Int("@freqSubdayInterval");
            row.FreqRelativeInterval = p.Int("@freqRelativeInterval");
            row.FreqRecurrenceFactor = p.Int("@freqRecurrenceFactor");
            row.ActiveStartDate = p.Date("@activeStartDate");
            row.ActiveStartTime = p.Date("@activeStartTime");
            row.ActiveEndDate = p.Date("@activeEndDate");
            row.ActiveEndTime = p.Date("@activeEndTime");
            row.Modified = now;
            row.Version++;
            Log("temporal expression {0} saved (version {1})", row.Id, row.Version);
            return Output("@outputTxprID", row.Id);
        }

        private CallResult SetSchedule(Params p)
        {
            int id = p.Int("@ccsID");
            string siteID = p.Str("@siteID");
            ScheduleRow row = id == 0 ? new ScheduleRow() : Data.Schedules.Find(s => s.Id == id);
            if (row == null || !Data.Sites.Exists(s => Same(s.Id, siteID)) || string.IsNullOrWhiteSpace(p.Str("@ccsName"))
                || p.Int("@ccsToleranceEarly") < 0 || p.Int("@ccsToleranceLate") < 0
                || !Data.TemporalExpressions.Exists(x => x.Id == p.Int("@txprID")))
            {
                return Output("@outputCcsID", 0);
            }
            DateTime now = DateTime.Now;
            if (id == 0)
            {
                row.Id = Data.Schedules.Select(s => s.Id).DefaultIfEmpty().Max() + 1;
                row.Created = now;
                Data.Schedules.Add(row);
            }
            row.SiteId = siteID;
            row.Name = p.Str("@ccsName");
            row.Enabled = p.Int("@ccsEnabled");
            row.PublicHolidayMode = p.Int("@ccsPublicHolidayMode");
            row.ToleranceEarly = p.Int("@ccsToleranceEarly");
            row.ToleranceLate = p.Int("@ccsToleranceLate");
            row.ExpressionId = p.Int("@txprID");
            row.UserName = p.Str("@userName");
            row.Modified = now;
            row.Version++;
            Log("schedule {0} '{1}' saved for site {2} by {3} (version {4})", row.Id, row.Name, row.SiteId, row.UserName, row.Version);
            return Output("@outputCcsID", row.Id);
        }

        private CallResult Schedules(Predicate<ScheduleRow> which)
        {
            ResultSet set = new ResultSet(("CCS_ID", typeof(int)), ("RSIT_ID", typeof(string)), ("CCS_Name", typeof(string)),
                ("CCS_Enabled", typeof(int)), ("CCS_ToleranceEarly", typeof(int)), ("CCS_ToleranceLate", typeof(int)),
                ("CCS_PublicHolidayMode", typeof(int)), ("CCS_Created", typeof(DateTime)), ("CCS_Modified", typeof(DateTime)),
                ("CCS_Version", typeof(int)), ("TXPR_ID", typeof(int)), ("freq_type", typeof(int)), ("freq_interval", typeof(int)),
                ("freq_subday_type", typeof(int)), ("freq_subday_interval", typeof(int)), ("freq_relative_interval", typeof(int)),
                ("freq_recurrence_factor", typeof(int)), ("active_start_date", typeof(DateTime)), ("active_start_time", typeof(DateTime)),
                ("active_end_date", typeof(DateTime)), ("active_end_time", typeof(DateTime)), ("TXPR_Created", typeof(DateTime)),
                ("TXPR_Modified", typeof(DateTime)), ("TXPR_Version", typeof(int)));
            foreach (ScheduleRow s in Data.Schedules.FindAll(which))
            {
                ExpressionRow x = Data.TemporalExpressions.Find(e => e.Id == s.ExpressionId);
                if (x != null)
                {
                    set.Rows.Add(new object[] { s.Id, s.SiteId, s.Name, s.Enabled, s.ToleranceEarly, s.ToleranceLate, s.PublicHolidayMode,
                        s.Created, s.Modified, s.Version, x.Id, x.FreqType, x.FreqInterval, x.FreqSubdayType, x.FreqSubdayInterval,
                        x.FreqRelativeInterval, x.FreqRecurrenceFactor, x.ActiveStartDate, x.ActiveStartTime, x.ActiveEndDate,
                        x.ActiveEndTime, x.Created, x.Modified, x.Version });
                }
            }
            return WithSets(set);
        }

        private CallResult DeleteSchedule(Params p)
        {
            ScheduleRow row = Data.Schedules.Find(s => s.Id == p.Int("@ccsID"));
            if (row == null)
            {
                return Output("@outputResult", -1);
            }
            Data.Schedules.Remove(row);
            Data.TemporalExpressions.RemoveAll(x => x.Id == row.ExpressionId);
            int dropped = Data.DueTimes.RemoveAll(d => d.ScheduleId == row.Id && d.ReceivedId == 0);
            Log("schedule {0} deleted with its expression {1} and {2} open due times", row.Id, row.ExpressionId, dropped);
            return Output("@outputResult", 0);
        }

        private CallResult BuildProjection(Params p)
        {
            DateTime start = p.Date("@startDateTime");
            int ccsID = p.Int("@ccsID");
            int days = p.Int("@projectionDayCount");
            HashSet<DateTime> holidays = new HashSet<DateTime>(Data.PublicHolidays.Select(d => d.Date));
            long nextID = Data.DueTimes.Select(d => d.Id).DefaultIfEmpty().Max() + 1;
            int total = 0;
            foreach (ScheduleRow s in Data.Schedules.Where(s => ccsID == 0 || s.Id == ccsID))
            {
                Data.DueTimes.RemoveAll(d => d.ScheduleId == s.Id && d.DueTime >= start && d.ReceivedId == 0 && !d.Processed);
                ExpressionRow x = Data.TemporalExpressions.Find(e => e.Id == s.ExpressionId);
                if (s.Enabled != 1 || x == null)
                {
                    continue;
                }
                HashSet<DateTime> held = new HashSet<DateTime>(Data.DueTimes.Where(d => d.ScheduleId == s.Id).Select(d => d.DueTime));
                int count = 0;
                foreach (DateTime t in Projection.Moments(x, start, start.AddDays(days), holidays))
                {
                    if ((s.PublicHolidayMode == 1 && holidays.Contains(t.Date)) || !held.Add(t))
                    {
                        continue;
                    }
                    Data.DueTimes.Add(new DueTimeRow
                    {
                        Id = nextID++, ScheduleId = s.Id, ExpressionId = x.Id, DueTime = t,
                        DueTimeEarly = t.AddMinutes(-s.ToleranceEarly), DueTimeLate = t.AddMinutes(s.ToleranceLate).AddSeconds(59)
                    });
                    count++;
                }
                total += count;
                Log("{0} due times projected for schedule {1} from {2:yyyy-MM-dd HH:mm} for {3} days", count, s.Id, start, days);
            }
            return new CallResult { RowCount = total };
        }

        private CallResult DueTimesForSite(Params p)
        {
            ResultSet set = new ResultSet(("CCP_ID", typeof(long)), ("CCS_ID", typeof(int)), ("CCR_ID", typeof(int)), ("TXPR_ID", typeof(int)),
                ("DueTime", typeof(DateTime)), ("DueTimeEarly", typeof(DateTime)), ("DueTimeLate", typeof(DateTime)));
            HashSet<int> schedules = SchedulesOfSite(p.Str("@siteID"));
            set.Rows.AddRange(Data.DueTimes.Where(d => schedules.Contains(d.ScheduleId)).OrderBy(d => d.DueTime).ThenBy(d => d.Id)
                .Select(d => new object[] { d.Id, d.ScheduleId, d.ReceivedId, d.ExpressionId, d.DueTime, d.DueTimeEarly, d.DueTimeLate }));
            return WithSets(set);
        }

        private ResultSet AnomalySettingsSet(string code, string siteColumn)
        {
            ResultSet set = new ResultSet((siteColumn, typeof(string)), ("RSIT_Name", typeof(string)), ("EXT_Code", typeof(string)),
                ("EXT_Raise", typeof(string)), ("EXT_Critical", typeof(string)), ("EXT_Email1", typeof(string)), ("EXT_Email2", typeof(string)));
            foreach (AnomalySetting a in Data.AnomalySettings.Where(a => Same(a.Code, code)))
            {
                Site site = Data.Sites.Find(s => Same(s.Id, a.SiteId));
                if (site != null)
                {
                    set.Rows.Add(new object[] { site.Id, site.Name, a.Code, a.Raise ?? "", a.Critical ?? "", a.Email1 ?? "", a.Email2 ?? "" });
                }
            }
            return set;
        }

        private CallResult RaiseAnomaly(Params p)
        {
            string detail = p.Str("@excDetail");
            AnomalyRow row = new AnomalyRow
            {
                Code = Data.Anomalies.Select(a => a.Code).DefaultIfEmpty().Max() + 1,
                ExtCode = p.Str("@extCode"),
                SiteId = Regex.Match(detail, "SITEID=([^,]*)").Groups[1].Value,
                ClockNo = p.Int("@excClockNo"),
                Time = p.Date("@excDateTime"),
                Raise = p.Str("@excRaise"),
                Critical = p.Str("@excCritical"),
                Detail = detail,
                CheckCallScheduleId = p.Long("@CCD_Id"),
            };
            Data.Anomalies.Add(row);
            Log("anomaly {0} raised: code {1} for site {2}, clock number {3}, critical '{4}' ({5})", row.Code, row.ExtCode, row.SiteId, row.ClockNo, row.Critical, detail);
            return Output("@outputExcCode", row.Code);
        }

        private CallResult MarkDueTimesReceived(Params p)
        {
            int code = p.Int("@EXCcode");
            DateTime received = p.Date("@receivedTime");
            AnomalyRow anomaly = Data.Anomalies.Find(a => a.Code == code);
            HashSet<int> schedules = anomaly == null ? new HashSet<int>() : SchedulesOfSite(anomaly.SiteId);
            int count = 0;
            foreach (DueTimeRow d in Data.DueTimes.Where(d => schedules.Contains(d.ScheduleId) && d.ReceivedId == 0 && d.DueTimeEarly <= received && received <= d.DueTimeLate))
            {
                d.ReceivedId = code;
                count++;
                Log("due time {0} ({1:yyyy-MM-dd HH:mm}) marked received by anomaly {2}", d.Id, d.DueTime, code);
            }
            return new CallResult { RowCount = count };
        }

        private CallResult MissedList(Params p)
        {
            DateTime check = p.Date("@checkDateTime");
            ResultSet missed = new ResultSet(("CCP_ID", typeof(int)), ("CCD_ID", typeof(int)), ("RSIT_ID", typeof(string)), ("EmpId", typeof(int)));
            foreach (DueTimeRow d in Data.DueTimes.Where(d => d.DueTimeLate < check && d.ReceivedId == 0 && !d.Processed).OrderBy(d => d.DueTime))
            {
                ScheduleRow s = Data.Schedules.Find(x => x.Id == d.ScheduleId);
                if (s != null && s.Enabled == 1)
                {
                    AnomalyRow lastCall = Data.Anomalies.Where(a => Same(a.SiteId, s.SiteId) && (a.ExtCode == "2060" || a.ExtCode == "2061")).LastOrDefault();
                    missed.Rows.Add(new object[] { (int)d.Id, s.Id, s.SiteId, lastCall?.ClockNo ?? 0 });
                }
            }
            return WithSets(missed, AnomalySettingsSet("2062", "RSIT_ID"));
        }

        private CallResult SetProcessed(Params p)
        {
            DueTimeRow row = Data.DueTimes.Find(d => d.Id == p.Long("@ccpID") && !d.Processed);
            if (row != null)
            {
                row.Processed = true;
                Log("due time {0} ({1:yyyy-MM-dd HH:mm}) marked processed", row.Id, row.DueTime);
            }
            return Output("@recordCount", row == null ? 0 : 1);
        }

        private CallResult SendMail(Params p)
        {
            string profile = p.Str("@profile");
            if (!Data.MailProfiles.Exists(m => Same(m, profile)))
            {
                throw new StubSqlException(14607, "profile name is not valid");
            }
            MailRow mail = new MailRow { Profile = profile, SendTo = p.Str("@sendTo"), Subject = p.Str("@subjectText"), Body = p.Str("@bodyText") };
            Data.Mails.Add(mail);
            Log("mail queued by profile '{0}' to {1}: subject '{2}', body '{3}'", profile, mail.SendTo, mail.Subject, Regex.Replace(mail.Body, @"\s*\r?\n\s*", " | ").Trim(' ', '|'));
            return new CallResult();
        }

        private HashSet<int> SchedulesOfSite(string siteID)
        {
            return new HashSet<int>(Data.Schedules.Where(s => Same(s.SiteId, siteID)).Select(s => s.Id));
        }

        private static CallResult Output(string name, int value)
        {
            CallResult result = new CallResult();
            result.Outputs[name] = value;
            return result;
        }

        private static CallResult WithSets(params ResultSet[] sets)
        {
            CallResult result = new CallResult();
            result.Sets.AddRange(sets);
            return result;
        }

        /// <summary>String equality as the database compares: case and trailing spaces ignored.</summary>
        private static bool Same(string a, string b)
        {
            return string.Equals(a?.TrimEnd(), b?.TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        internal void Log(string format, params object[] args)
        {
            _log.WriteLine(format, args);
        }

        /// <summary>A procedure's parameters by name; one it needs and did not get is an error.</summary>
        private sealed class Params
        {
            private readonly string _procedure;
            private readonly Dictionary<string, object> _values;

            public Params(string procedure, Dictionary<string, object> values)
            {
                _procedure = procedure;
                _values = values;
            }

            public object this[string name]
            {
                get
                {
                    if (!_values.TryGetValue(name, out object value))
                    {
                        throw new StubSqlException(201, string.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", _procedure, name));
                    }
                    return value;
                }
            }

            /// <summary>
            /// A null value becomes 0, an empty string or DateTime.MinValue through these Convert
            /// calls, whereas SQL Server would hand the procedure a NULL.
            /// </summary>
            public int Int(string name) => Convert.ToInt32(this[name]);
            public long Long(string name) => Convert.ToInt64(this[name]);
            public string Str(string name) => Convert.ToString(this[name]);
            public DateTime Date(string name) => Convert.ToDateTime(this[name]);
        }
    }
}
