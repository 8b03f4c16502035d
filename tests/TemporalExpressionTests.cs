/*
 * Tests of how a check-call schedule's timing text and tolerance window are derived. Each test
 * builds a TemporalExpression or CheckCallSchedule in memory, sets fields, and compares the result
 * with an exact expected string or time, so no database or server is involved.
 */
using Welrobex.IS.Libraries.CheckCalls;
using Xunit;

namespace CheckCalls.Tests
{
    public class TemporalExpressionTests
    {
        /// <summary>
        /// Each row gives the frequency type, interval, sub-day type, one value whose meaning
        /// depends on the type, the recurrence factor and the expected text. The last row casts 64
        /// to FreqTypes and expects the fallback text "n/a".
        /// </summary>
        [Theory]
        [InlineData(FreqTypes.OneShot, 0, (FreqSubdayTypes)0, 0, 0, "Once on {today} at 08:00")]
        [InlineData(FreqTypes.PublicHolidays, 0, FreqSubdayTypes.SpecifiedTime, 0, 0, "Public Holidays at 08:00")]
        [InlineData(FreqTypes.Daily, 1, FreqSubdayTypes.Seconds, 30, 0, "Every day every 30 seconds between 08:00 and 17:30")]
        [InlineData(FreqTypes.Daily, 3, FreqSubdayTypes.Minutes, 1, 0, "Every 3 days every 1 minute between 08:00 and 17:30")]
        [InlineData(FreqTypes.Weekly, 0x41, FreqSubdayTypes.Hours, 2, 1, "Every week on Sun, Sat, every 2 hours between 08:00 and 17:30")]
        [InlineData(FreqTypes.Weekly, 0x22, FreqSubdayTypes.SpecifiedTime, 0, 2, "Every 2 weeks on Mon, Fri, at 08:00")]
        [InlineData(FreqTypes.Monthly, 1, FreqSubdayTypes.SpecifiedTime, 0, 1, "Every month on the 1st day at 08:00")]
        [InlineData(FreqTypes.Monthly, 2, FreqSubdayTypes.SpecifiedTime, 0, 2, "Every 2 months on the 2nd day at 08:00")]
        [InlineData(FreqTypes.Monthly, 3, FreqSubdayTypes.SpecifiedTime, 0, 1, "Every month on the 3rd day at 08:00")]
        [InlineData(FreqTypes.Monthly, 11, FreqSubdayTypes.SpecifiedTime, 0, 1, "Every month on the 11th day at 08:00")]
        [InlineData(FreqTypes.Monthly, 21, FreqSubdayTypes.SpecifiedTime, 0, 1, "Every month on the 21st day at 08:00")]
        [InlineData(FreqTypes.MonthlyRelative, 2, FreqSubdayTypes.SpecifiedTime, 1, 1, "Every month on the first Mon at 08:00")]
        [InlineData(FreqTypes.MonthlyRelative, 7, FreqSubdayTypes.SpecifiedTime, 2, 1, "Every month on the second Sat at 08:00")]
        [InlineData(FreqTypes.MonthlyRelative, 10, FreqSubdayTypes.SpecifiedTime, 4, 3, "Every 3 months on the third weekend day at 08:00")]
        [InlineData(FreqTypes.MonthlyRelative, 8, FreqSubdayTypes.SpecifiedTime, 8, 1, "Every month on the fourth day at 08:00")]
        [InlineData(FreqTypes.MonthlyRelative, 9, FreqSubdayTypes.SpecifiedTime, 16, 1, "Every month on the last week day at 08:00")]
        [InlineData((FreqTypes)64, 0, FreqSubdayTypes.SpecifiedTime, 0, 0, "n/a")]
        public void DescriptionFollowsTheFrequency(FreqTypes freqType, int interval, FreqSubdayTypes subdayType, int subdayOrRelative, int factor, string expected)
        {
            // Start 08:00 and end 17:30 are shared by every row. Only sub-day repeats print the
            // end time, as in "between 08:00 and 17:30".
            TemporalExpression txpr = new TemporalExpression
            {
                FreqType = freqType, FreqInterval = interval, FreqSubdayType = subdayType, FreqRecurrenceFactor = factor,
                ActiveStartTime = new TimeSpan(8, 0, 0), ActiveEndTime = new TimeSpan(17, 30, 0)
            };
            // The fourth data column feeds the relative interval for MonthlyRelative rows and the
            // sub-day interval for all others, so one column serves both kinds of row.
            if (freqType == FreqTypes.MonthlyRelative)
            {
                txpr.FreqRelativeInterval = subdayOrRelative;
            }
            else
            {
                txpr.FreqSubdayInterval = subdayOrRelative;
            }
            // The one-shot expectation names today's date. "{today}" is filled in at run time in
            // dd/MM/yyyy, the same date format the description uses.
            Assert.Equal(expected.Replace("{today}", DateTime.Today.ToString("dd/MM/yyyy")), txpr.GetDescription());
        }

        [Fact]
        public void DescriptionNamesFutureStartAndRealEnd()
        {
            // FreqType is left at its default, which the expected text shows as "Every day". The
            // start and end dates both lie in the future, so each gets its own bracketed note.
            TemporalExpression txpr = new TemporalExpression { ActiveStartTime = new TimeSpan(8, 0, 0), ActiveStartDate = DateTime.Today.AddDays(3), ActiveEndDate = DateTime.Today.AddDays(30) };
            Assert.Equal(string.Format("Every day at 08:00 [Begins on {0:dd/MM/yyyy}] [Ends on {1:dd/MM/yyyy}]", DateTime.Today.AddDays(3), DateTime.Today.AddDays(30)), txpr.GetDescription());

            // As OneShot, only the start date appears, with no Ends note, since switching to
            // OneShot resets the end date, as the next test shows.
            txpr.FreqType = FreqTypes.OneShot;
            Assert.Equal(string.Format("Once on {0:dd/MM/yyyy} at 08:00", DateTime.Today.AddDays(3)), txpr.GetDescription());
        }

        [Fact]
        public void OneShotResetsTheFieldsItDoesNotUse()
        {
            // Every field OneShot does not use is set to a non-zero value first, so a zero
            // afterwards proves the setter cleared it.
            TemporalExpression txpr = new TemporalExpression { FreqInterval = 5, FreqSubdayType = FreqSubdayTypes.Hours, FreqSubdayInterval = 2, FreqRelativeInterval = 4, FreqRecurrenceFactor = 3, ActiveEndDate = DateTime.Today };
            txpr.FreqType = FreqTypes.OneShot;
            Assert.Equal((0, (FreqSubdayTypes)0, 0, 0, 0), (txpr.FreqInterval, txpr.FreqSubdayType, txpr.FreqSubdayInterval, txpr.FreqRelativeInterval, txpr.FreqRecurrenceFactor));
            Assert.Equal((DateTime.MaxValue.Date, new TimeSpan(23, 59, 59)), (txpr.ActiveEndDate, txpr.ActiveEndTime));
        }

        [Fact]
        public void ToleranceWindowRunsFromEarlyToTheEndOfTheLateMinute()
        {
            // With early tolerance 30 and late 10, a 10:00 due time gives a window opening at
            // 09:30 and closing at 10:10:59, the last second of the late minute.
            CheckCallSchedule ccs = new CheckCallSchedule(30, 10);
            DateTime due = new DateTime(2027, 3, 1, 10, 0, 0);
            Assert.Equal((new DateTime(2027, 3, 1, 9, 30, 0), new DateTime(2027, 3, 1, 10, 10, 59)), (ccs.GetEarlyTime(due), ccs.GetLateTime(due)));
        }
    }
}
