// Stand-in for SQL Server and the check-call database: the tables the library's procedures use,
// kept in memory and loaded from a JSON file. A section left out of the file is a table that is
// not there (DBXConfig, RSA_Config) or an empty one (the others).
using System.Text.Json;

namespace SqlServerStandIn
{
    public sealed class CheckCallData
    {
        public Dictionary<string, string> DBXConfig { get; set; }
        public Dictionary<string, string> RSA_Config { get; set; }
        public List<string> MailProfiles { get; set; } = new List<string>();
        public List<Site> Sites { get; set; } = new List<Site>();
        public List<AnomalySetting> AnomalySettings { get; set; } = new List<AnomalySetting>();
        public List<DateTime> PublicHolidays { get; set; } = new List<DateTime>();

        public List<ExpressionRow> TemporalExpressions { get; set; } = new List<ExpressionRow>();
        public List<ScheduleRow> Schedules { get; set; } = new List<ScheduleRow>();
        public List<DueTimeRow> DueTimes { get; set; } = new List<DueTimeRow>();
        public List<AnomalyRow> Anomalies { get; set; } = new List<AnomalyRow>();
        public List<MailRow> Mails { get; set; } = new List<MailRow>();
        public List<List<string>> ErrorLog { get; set; } = new List<List<string>>();

        public static CheckCallData Load(string path)
        {
            return JsonSerializer.Deserialize<CheckCallData>(File.ReadAllText(path));
        }

        public CheckCallData Copy()
        {
            return JsonSerializer.Deserialize<CheckCallData>(JsonSerializer.Serialize(this));
        }
    }

    public sealed class Site
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The settings of one anomaly code (2060, 2061, 2062) at one site.</summary>
    public sealed class AnomalySetting
    {
        public string SiteId { get; set; }
        public string Code { get; set; }
        public string Raise { get; set; }
        public string Critical { get; set; }
        public string Email1 { get; set; }
        public string Email2 { get; set; }
    }

    public sealed class ExpressionRow
    {
        public int Id { get; set; }
        public int FreqType { get; set; }
        public int FreqInterval { get; set; }
        public int FreqSubdayType { get; set; }
        public int FreqSubdayInterval { get; set; }
        public int FreqRelativeInterval { get; set; }
        public int FreqRecurrenceFactor { get; set; }
        public DateTime ActiveStartDate { get; set; }
        public DateTime ActiveStartTime { get; set; }
        public DateTime ActiveEndDate { get; set; }
        public DateTime ActiveEndTime { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public int Version { get; set; }
    }

    public sealed class ScheduleRow
    {
        public int Id { get; set; }
        public string SiteId { get; set; }
        public string Name { get; set; }
        public int Enabled { get; set; }
        public int ToleranceEarly { get; set; }
        public int ToleranceLate { get; set; }
        public int PublicHolidayMode { get; set; }
        public int ExpressionId { get; set; }
        public string UserName { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public int Version { get; set; }
    }

    public sealed class DueTimeRow
    {
        public long Id { get; set; }
        public int ScheduleId { get; set; }
        public int ReceivedId { get; set; }
        public int ExpressionId { get; set; }
        public DateTime DueTime { get; set; }
        public DateTime DueTimeEarly { get; set; }
        public DateTime DueTimeLate { get; set; }
        public bool Processed { get; set; }
    }

    public sealed class AnomalyRow
    {
        public int Code { get; set; }
        public string ExtCode { get; set; }
        public string SiteId { get; set; }
        public int ClockNo { get; set; }
        public DateTime Time { get; set; }
        public string Raise { get; set; }
        public string Critical { get; set; }
        public string Detail { get; set; }
        public long CheckCallScheduleId { get; set; }
    }

    public sealed class MailRow
    {
        public string Profile { get; set; }
        public string SendTo { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
