namespace Welrobex.IS.Libraries.CheckCalls
{
    /// <summary>
    /// Whether a schedule also applies on public holidays or skips them.
    /// </summary>
    public enum CheckCallSchedulePublicHolidayMode
    {
        Include = 0,
        Exclude = 1
    }

    /// <summary>
    /// NB: Values must be powers of two to allow multiple selection
    /// </summary>
    public enum FreqTypes
    {
        /// <summary>
        /// Used for once off checks
        /// </summary>
        OneShot = 1,
        
        /// <summary>
        /// Only use if for public holidays - frequency handling changes when it's selected!
        /// </summary>
        PublicHolidays = 2,
        
        /// <summary>
        /// No specific day or set of days, eg
        /// </summary>
        Daily = 4, 
        
        /// <summary>
        /// An additional field (FreqInterval) has the days of the week that it occurs as a bit array
        /// </summary>
        Weekly = 8,     
        
        /// <summary>
        /// An additional field (FreqInterval) has the day of the month that it occurs on as a number (ie 21st of every month)
        /// </summary>
        Monthly = 16,
        
        /// <summary>
        /// Uses FreqRelativeInterval for the position and FreqInterval for the day from
        /// FreqIntervalMonthlyDays.
        /// </summary>
        MonthlyRelative = 32 
    }

    /// <summary>
    /// Numbered from Sunday = 1 to line up with the Saturday base date plus that many days.
    /// </summary>
    public enum FreqIntervalMonthlyDays
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 3,
        Wednesday = 4,
        Thursday = 5,
        Friday = 6,
        Saturday = 7,
        Day = 8,
        Weekday = 9,
        Weekend = 10
    }

    /// <summary>
    /// Powers of two, so "Third" is 4 and "Fourth" is 8, not 3 and 4.
    /// </summary>
    public enum FreqRelativeIntervalTypes
    {
        Unused = 0, 
        First = 1,
        Second = 2,
        Third = 4,
        Fourth = 8,
        Last = 16
    }

    /// <summary>
    /// NB: Values must be powers of two to allow multiple selection
    /// </summary>
    public enum FreqSubdayTypes
    { 
        SpecifiedTime = 1,
        Seconds = 2, 
        Minutes = 4, 
        Hours = 8
    }
}
