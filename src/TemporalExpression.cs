/*
 * Holds one recurring schedule in the style of a SQL Server job schedule. A frequency type decides
 * how FreqInterval, FreqRecurrenceFactor, FreqRelativeInterval and the sub-day fields are read,
 * inside an active date range and a time-of-day window. The FreqType setter resets some of those
 * fields, so it has to be assigned before them. Setters normalise dates to midnight and times to
 * whole minutes, with end times carried to second 59. GetDescription picks a describer for each
 * frequency type; each describer adds its time part through GetDescriptionSubDays, and the start
 * and end dates are appended last.
 */
using System;
using System.Text;

namespace Welrobex.IS.Libraries.CheckCalls
{
    /// <summary>
    /// This class encapsulates a temporal expression (much like a SQL Server jobs schedule expression) that can be used
    /// to describe a recurring schedule. Any object that needs to be scheduled in this manner (eg an own work instance)
    /// has can have an attached schedule expression. Data held in such an object "matches" th schedule if a corresponding
    /// business function (eg VisionCMS) or workflow deems the schedule criteria have been met.
    /// </summary>
    public class TemporalExpression
    {
        /// <summary>
        /// Day-first format used for every date in descriptions; the tracer uses its own formats.
        /// </summary>
        private const string DateDisplayFormat = "dd/MM/yyyy";

        private FreqTypes _FreqType;
        /// <summary>
        /// The date and time values live in public fields behind the properties, so code that
        /// writes these fields directly skips the setters' normalisation, although the date getters
        /// still strip any time part.
        /// </summary>
        public DateTime _ActiveStartDate;
        public DateTime _ActiveEndDate;
        public TimeSpan _ActiveStartTime;
        public TimeSpan _ActiveEndTime;

        #region Construction  
        /// <summary>
        /// Constructor of a initialised once-off temporal expression - suitable for one-time schedule requirements
        /// </summary>
        public TemporalExpression()
        {
            // FreqType is assigned first because its setter clears FreqRelativeInterval and
            // FreqRecurrenceFactor for Daily; the lines after it then set the starting values.
            this.FreqType = FreqTypes.Daily;
            this.FreqInterval = 1;
            this.FreqSubdayType = FreqSubdayTypes.SpecifiedTime;
            this.FreqSubdayInterval = 0;
            this.FreqRelativeInterval = 0;
            this.FreqRecurrenceFactor = 0;
            this.ActiveStartDate = DateTime.Now.Date; // starts today effectively
            this.ActiveStartTime = new TimeSpan(0, 0, 0); // midnight until overriden
            // ActiveEndTime is not set here, so it stays zero until assigned. An end date of
            // MaxValue keeps GetDescriptionStartEndDates from printing an end.
            this.ActiveEndDate = DateTime.MaxValue; // indicates runs forever
            this.Modified = false;
            // an arbitary date that's a saturday used as a base for day of week calcs
            this.DayOfWeekDate = new DateTime(1996,11,30);
        }

        /// <summary>
        /// Internal tracing method to log the temporal expression
        /// </summary>
        public void Tracer()
        {
            Diagnostics.CcsTracer.LogTemporalExpression(this, "SelfTrace");
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Saturday base that turns day numbers into names: AddDays(1) gives Sunday and AddDays(7)
        /// gives Saturday, matching FreqIntervalMonthlyDays 1 to 7 and weekly bits 0 to 6.
        /// </summary>
        private DateTime DayOfWeekDate { get; set; }
        #endregion

        #region Public Properties

        /// <summary>
        /// Within this class only the constructor writes this value; no property setter here
        /// changes it.
        /// </summary>
        public bool Modified { get; set; }
        public int TemporalExpressionID { get; set; }

        /// <summary>
        /// Assigning a frequency type resets fields that type does not use, so FreqType must be set
        /// before FreqInterval and the rest, or their values may be overwritten.
        /// </summary>
        public FreqTypes FreqType
        {
            get { return _FreqType; }
            set
            {
                _FreqType = value;
                switch (_FreqType)
                {
                    // OneShot zeroes every recurrence field and pushes the end to the last
                    // representable day; ActiveEndTime's setter turns MaxValue.TimeOfDay into
                    // 23:59:59. A sub-day type of 0 matches no member, so GetDescriptionSubDays
                    // would add nothing for it.
                    case FreqTypes.OneShot:
                        this.FreqInterval = 0;
                        this.FreqSubdayType = (FreqSubdayTypes)0;
                        this.FreqSubdayInterval = 0;
                        this.FreqRelativeInterval = 0;
                        this.FreqRecurrenceFactor = 0;
                        ActiveEndDate = System.DateTime.MaxValue.Date;
                        ActiveEndTime = System.DateTime.MaxValue.TimeOfDay;
                        break;

                    // Daily keeps FreqInterval and the sub-day settings and clears only the
                    // relative interval and recurrence factor.
                    case FreqTypes.Daily:
                        this.FreqRelativeInterval = 0;
                        this.FreqRecurrenceFactor = 0;
                        break;

                    // Weekly and Monthly, like the unlisted PublicHolidays and MonthlyRelative,
                    // leave all other fields as they were.
                    case FreqTypes.Weekly:
                    case FreqTypes.Monthly:
                        break;
                }
            }
        }

        /// <summary>
        /// Its meaning depends on FreqType: a day count for Daily, a weekday bitmask for Weekly
        /// (bit 0 Sunday to bit 6 Saturday), a day of the month for Monthly and a
        /// FreqIntervalMonthlyDays value for MonthlyRelative.
        /// </summary>
        public int FreqInterval { get; set; }
        public FreqSubdayTypes FreqSubdayType { get; set; }
        public int FreqSubdayInterval { get; set; }
        public int FreqRelativeInterval { get; set; }
        /// <summary>
        /// Repeats every N weeks or months for Weekly, Monthly and MonthlyRelative; Daily uses
        /// FreqInterval for its step instead.
        /// </summary>
        public int FreqRecurrenceFactor { get; set; }
        /// <summary>
        /// Dates are stored and returned without a time of day, so a value at 14:30 is kept at
        /// midnight of the same day.
        /// </summary>
        public DateTime ActiveStartDate
        {
            get { return _ActiveStartDate.Date; }
            set { _ActiveStartDate = value.Date; }
        }
        public DateTime ActiveEndDate
        {
            get { return _ActiveEndDate.Date; }
            set { _ActiveEndDate = value.Date; }
        }
        /// <summary>
        /// Seconds and smaller units are dropped, and only the hours component is kept, so a span
        /// of more than a day loses its days: 1.02:30:45 becomes 02:30:00.
        /// </summary>
        public TimeSpan ActiveStartTime 
        { 
            get { return _ActiveStartTime; }
            set { _ActiveStartTime = new TimeSpan(value.Hours, value.Minutes, 0); }
        }
        /// <summary>
        /// Seconds are forced to 59, so 17:00 is stored as 17:00:59, the last second of that
        /// minute; days are dropped as for the start time.
        /// </summary>
        public TimeSpan ActiveEndTime 
        { 
            get { return _ActiveEndTime; }
            set { _ActiveEndTime = new TimeSpan(value.Hours, value.Minutes, 59); }
        }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }

        public int VersionNumber { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Clones a temporal expression return just the top level structure (ie shallow). Our temporalexpression
        /// current has nothing that should be deeply cloned
        /// </summary>
        /// <returns></returns>
        public TemporalExpression CloneShallow()
        {
            // Every field of this class is a value type, so the copy shares nothing with its
            // source; it keeps TemporalExpressionID, Modified and VersionNumber unchanged.
            return (TemporalExpression)this.MemberwiseClone();
        }

        /// <summary>
        /// Chooses a describer by exact FreqType, then appends the date range. A combined type such
        /// as 12 matches no case and reads 'n/a', plus any dates. Daily with interval 1,
        /// SpecifiedTime and start 09:00 gives 'Every day at 09:00'.
        /// </summary>
        public string GetDescription()
        {
            StringBuilder description = new StringBuilder();

            switch (this.FreqType)
            {
                case Libraries.CheckCalls.FreqTypes.OneShot:
                    GetDescriptionOneShot(description);
                    break;
                case Libraries.CheckCalls.FreqTypes.PublicHolidays:
                    GetDescriptionPublicHolidays(description);
                    break;
                case Libraries.CheckCalls.FreqTypes.Daily:
                    GetDescriptionDaily(description);
                    break;
                case Libraries.CheckCalls.FreqTypes.Weekly:
                    GetDescriptionWeekly(description);
                    break;
                case Libraries.CheckCalls.FreqTypes.Monthly:
                    GetDescriptionMonthly(description);
                    break;
                case Libraries.CheckCalls.FreqTypes.MonthlyRelative:
                    GetDescriptionMonthlyRelative(description);
                    break;
                default:
                    description.Append("n/a");
                    break;
            }
            GetDescriptionStartEndDates(description);
            return description.ToString();
        }
        #endregion

        #region Private Methods

        private void GetDescriptionOneShot(StringBuilder description)
        {
            // Uses only the start date and time; no sub-day part follows, and
            // GetDescriptionStartEndDates adds nothing for OneShot.
            description.Append(string.Format("Once on {0} at {1}",this.ActiveStartDate.ToString(DateDisplayFormat), GetFormattedTimeSpan(this.ActiveStartTime)));
        }

        private void GetDescriptionPublicHolidays(StringBuilder description)
        {
            description.Append("Public Holidays");
            GetDescriptionSubDays(description);
        }

        private void GetDescriptionDaily(StringBuilder description)
        {
            // FreqInterval 1 gives 'Every day' and 3 gives 'Every 3 days', each followed by the
            // sub-day text.
            if (FreqInterval == 1)
            {
                description.Append("Every day");
                GetDescriptionSubDays(description);
            }
            else
            {
                description.Append(string.Format("Every {0} days", FreqInterval));
                GetDescriptionSubDays(description);
            }
        }

        private void GetDescriptionWeekly(StringBuilder description)
        {
            // every x week(s) on
            if (FreqRecurrenceFactor == 1)
            {
                description.Append("Every week on");
            }
            else
            {
                description.Append(string.Format("Every {0} weeks on", FreqRecurrenceFactor));
            }

            // Tests the seven low bits of FreqInterval; bit i names the day i+1 days after the
            // Saturday base. FreqInterval 5 (bits 0 and 2) appends ' Sun, Tue,', each name
            // followed by a comma.
            for (int i = 0; i < 7; i++)
            {
                int bit = (int)Math.Pow(2, i);
                if ((FreqInterval & bit) == bit)
                {
                    description.Append(string.Format(" {0},", DayOfWeekDate.AddDays(i + 1).DayOfWeek.ToString().Substring(0, 3)));
                }
            }
            GetDescriptionSubDays(description);
        }

        private void GetDescriptionMonthly(StringBuilder description)
        {
            // every x month(s) on the day
            if (FreqRecurrenceFactor == 1)
            {
                description.Append("Every month");
            }
            else
            {
                description.Append(string.Format("Every {0} months", FreqRecurrenceFactor));
            }
            // FreqInterval is the day of the month: FreqRecurrenceFactor 2 with FreqInterval 21
            // gives 'Every 2 months on the 21st day'.
            description.Append(string.Format(" on the {0} day", GetOrdinalDayString(FreqInterval)));

            GetDescriptionSubDays(description);
        }

        private void GetDescriptionMonthlyRelative(StringBuilder description)
        {
            // every x month(s) on the day
             if (FreqRecurrenceFactor == 1)
            {
                description.Append("Every month on the");
            }
            else
            {
                description.Append(string.Format("Every {0} months on the", FreqRecurrenceFactor));
            }

            // Only a value equal to a single member matches; any other value, including 0 or a sum
            // such as 3, writes ' ???'.
            switch (FreqRelativeInterval)
            {
                case (int)FreqRelativeIntervalTypes.First:
                    description.Append(" first");
                    break;
                case (int)FreqRelativeIntervalTypes.Second:
                    description.Append(" second");
                    break;
                case (int)FreqRelativeIntervalTypes.Third: 
                    description.Append(" third"); 
                    break;
                case (int)FreqRelativeIntervalTypes.Fourth:
                    description.Append(" fourth");
                    break;
                case (int)FreqRelativeIntervalTypes.Last:
                    description.Append(" last");
                    break;
                default:
                    description.Append(" ???");
                    break;
            }
            // Values 1 to 7 name a weekday through the Saturday base, and 8 to 10 a kind of day:
            // FreqRelativeInterval 16 with FreqInterval 9 reads 'Every month on the last week
            // day'.
            switch (FreqInterval)
            {
                case (int)FreqIntervalMonthlyDays.Sunday:
                case (int)FreqIntervalMonthlyDays.Monday:
                case (int)FreqIntervalMonthlyDays.Tuesday:
                case (int)FreqIntervalMonthlyDays.Wednesday:
                case (int)FreqIntervalMonthlyDays.Thursday:
                case (int)FreqIntervalMonthlyDays.Friday:
                case (int)FreqIntervalMonthlyDays.Saturday:
                    description.Append(string.Format(" {0}", DayOfWeekDate.AddDays(FreqInterval).DayOfWeek.ToString().Substring(0, 3)));
                    break;
                case (int)FreqIntervalMonthlyDays.Day:
                    description.Append(" day");
                    break;
                case (int)FreqIntervalMonthlyDays.Weekday:
                    description.Append(" week day");
                    break;
                case (int)FreqIntervalMonthlyDays.Weekend:
                    description.Append(" weekend day");
                    break;
                default:
                    description.Append(" ???");
                    break;
            }

            GetDescriptionSubDays(description);
        }

        private void GetDescriptionSubDays(StringBuilder description)
        {
            // The first switch names the unit, and the second adds the window only for interval
            // types. Minutes with interval 15, start 08:00 and end 17:00:59 gives ' every 15
            // minutes between 08:00 and 17:00'; a type matching no member, such as 0, adds
            // nothing.
            switch (this.FreqSubdayType)
            {
                case Libraries.CheckCalls.FreqSubdayTypes.SpecifiedTime:
                    description.Append(string.Format(" at {0}", GetFormattedTimeSpan(this.ActiveStartTime)));
                    break;
                case Libraries.CheckCalls.FreqSubdayTypes.Seconds:
                    description.Append(string.Format(" every {0} second{1}", this.FreqSubdayInterval, GetPluraliser(FreqSubdayInterval)));
                    break;
                case Libraries.CheckCalls.FreqSubdayTypes.Minutes:
                    description.Append(string.Format(" every {0} minute{1}", this.FreqSubdayInterval, GetPluraliser(FreqSubdayInterval)));
                    break;
                case Libraries.CheckCalls.FreqSubdayTypes.Hours:
                    description.Append(string.Format(" every {0} hour{1}", this.FreqSubdayInterval, GetPluraliser(FreqSubdayInterval)));
                    break;
            }
            switch (this.FreqSubdayType)
            {
                case Libraries.CheckCalls.FreqSubdayTypes.Seconds:
                case Libraries.CheckCalls.FreqSubdayTypes.Minutes:
                case Libraries.CheckCalls.FreqSubdayTypes.Hours:
                    description.Append(string.Format(" between {0} and {1}", GetFormattedTimeSpan(this.ActiveStartTime), GetFormattedTimeSpan(this.ActiveEndTime)));
                    break;
            }
        }

        private void GetDescriptionStartEndDates(StringBuilder description)
        {
            // Shows the start only when it lies after today and the end only when it is before the
            // last representable day, so open-ended or already started schedules add nothing.
            // OneShot is skipped because its text already states its date.
            if (FreqType != FreqTypes.OneShot)
            {
                if (ActiveStartDate > DateTime.Now.Date)
                {
                    description.Append(string.Format(" [Begins on {0}]", ActiveStartDate.ToString(DateDisplayFormat)));
                }
                if (ActiveEndDate < DateTime.MaxValue.Date)
                {
                    description.Append(string.Format(" [Ends on {0}]", ActiveEndDate.ToString(DateDisplayFormat)));
                }
            }
        }

        private string GetOrdinalDayString(int daynumber)
        {
            string dayText = daynumber.ToString();

            // Chooses the suffix by exact value: 1, 21 and 31 get 'st', 2 and 22 get 'nd', 3 and
            // 23 get 'rd', and every other number gets 'th', so 11, 12 and 13 read '11th', '12th'
            // and '13th'.
            switch (daynumber)
            {
                case 1:
                case 21:
                case 31:
                    dayText += "st";
                    break;

                case 2:
                case 22:
                    dayText += "nd";
                    break;

                case 3:
                case 23:
                    dayText += "rd";
                    break;

                default:
                    dayText += "th";
                    break;
            }
            return dayText;
        }

        private string GetFormattedTimeSpan(TimeSpan value)
        {
            // Shows the hours and minutes components as two digits each; days and seconds are
            // ignored, so 17:00:59 prints as 17:00.
            return string.Format("{0:00}:{1:00}", value.Hours, value.Minutes);
        }

        private string GetPluraliser(int value)
        {
            // Empty for exactly 1 and 's' for every other value, including 0.
            return (value == 1) ? "" : "s";
        }
        #endregion
    }
}
