using Welrobex.IS.Libraries.CheckCalls;
using Xunit;

namespace CheckCalls.Tests
{
    public class TemporalExpressionTests
    {
        [Fact]
        public void WeeklyDescriptionNamesTheDaysAndTime()
        {
            var txpr = new TemporalExpression { FreqType = FreqTypes.Weekly, FreqInterval = 0x22, FreqRecurrenceFactor = 2, ActiveStartTime = new TimeSpan(8, 0, 0) };
            Assert.Equal("Every 2 weeks on Mon, Fri, at 08:00", txpr.GetDescription());
        }
    }
}
