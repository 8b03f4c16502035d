// Stand-in for SQL Server and the check-call database: the moments a temporal expression gives,
// as the projection-build procedure computes them (meanings as in the library's Globals.cs).
namespace SqlServerStandIn
{
    internal static class Projection
    {
        /// <summary>Every moment T with from &lt;= T &lt; to that the expression gives.</summary>
        public static IEnumerable<DateTime> Moments(ExpressionRow x, DateTime from, DateTime to, ICollection<DateTime> holidays)
        {
            DateTime last = to.Date < x.ActiveEndDate.Date ? to.Date : x.ActiveEndDate.Date;
            for (DateTime day = from.Date > x.ActiveStartDate.Date ? from.Date : x.ActiveStartDate.Date; day <= last; day = day.AddDays(1))
            {
                if (!DayMatches(x, day, holidays))
                {
                    continue;
                }
                foreach (TimeSpan time in Times(x))
                {
                    DateTime t = day + time;
                    if (t >= from && t < to)
                    {
                        yield return t;
                    }
                }
            }
        }

        private static bool DayMatches(ExpressionRow x, DateTime day, ICollection<DateTime> holidays)
        {
            DateTime start = x.ActiveStartDate.Date;
            int factor = AtLeastOne(x.FreqRecurrenceFactor);
            int months = (day.Year * 12 + day.Month) - (start.Year * 12 + start.Month);
            switch (x.FreqType)
            {
                case 1: // OneShot
                    return day == start;
                case 2: // PublicHolidays
                    return holidays.Contains(day);
                case 4: // Daily
                    return (day - start).Days % AtLeastOne(x.FreqInterval) == 0;
                case 8: // Weekly: bit 0 Sunday .. bit 6 Saturday
                    int weeks = (day.AddDays(-(int)day.DayOfWeek) - start.AddDays(-(int)start.DayOfWeek)).Days / 7;
                    return weeks % factor == 0 && (x.FreqInterval & (1 << (int)day.DayOfWeek)) != 0;
                case 16: // Monthly
                    return months % factor == 0 && day.Day == x.FreqInterval;
                case 32: // MonthlyRelative
                    return months % factor == 0 && day == RelativeDay(day.Year, day.Month, x.FreqRelativeInterval, x.FreqInterval);
                default:
                    return false;
            }
        }

        /// <summary>The first..fourth (1, 2, 4, 8) or last (16) day of the kind (1-7 Sunday..Saturday,
        /// 8 day, 9 weekday, 10 weekend day) in the month, or null.</summary>
        private static DateTime? RelativeDay(int year, int month, int relative, int kind)
        {
            List<DateTime> days = new List<DateTime>();
            for (DateTime d = new DateTime(year, month, 1); d.Month == month; d = d.AddDays(1))
            {
                bool weekend = d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday;
                if ((kind >= 1 && kind <= 7 && (int)d.DayOfWeek == kind - 1) || kind == 8 || (kind == 9 && !weekend) || (kind == 10 && weekend))
                {
                    days.Add(d);
                }
            }
            int index = relative == 16 ? days.Count - 1 : Array.IndexOf(new[] { 1, 2, 4, 8 }, relative);
            return index >= 0 && index < days.Count ? days[index] : (DateTime?)null;
        }

        private static IEnumerable<TimeSpan> Times(ExpressionRow x)
        {
            TimeSpan start = x.ActiveStartTime.TimeOfDay;
            TimeSpan unit;
            switch (x.FreqType == 1 ? 1 : x.FreqSubdayType)
            {
                case 1: // SpecifiedTime
                    yield return start;
                    yield break;
                case 2:
                    unit = TimeSpan.FromSeconds(1);
                    break;
                case 4:
                    unit = TimeSpan.FromMinutes(1);
                    break;
                case 8:
                    unit = TimeSpan.FromHours(1);
                    break;
                default:
                    yield break;
            }
            TimeSpan step = unit * AtLeastOne(x.FreqSubdayInterval);
            for (TimeSpan t = start; t <= x.ActiveEndTime.TimeOfDay && t < TimeSpan.FromDays(1); t += step)
            {
                yield return t;
            }
        }

        private static int AtLeastOne(int value)
        {
            return value < 1 ? 1 : value;
        }
    }
}
