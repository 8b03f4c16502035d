// A short example of the library at work: a new schedule for a site, its due times, a check call,
// a distress call and the missed check calls of the next day.
using System.Diagnostics;
using Welrobex.IS.Libraries.CheckCalls;

// Puts the check-call library through one pass against a database. One instance, built from the
// connection string alone, saves the new schedule and sends both calls through
// CheckCallReceivedForSite, with the third argument false and then true. The same instance then
// runs CheckMissedCheckCalls after its VirtualTime is moved a day ahead. A second instance, built
// with the site id as well, reads the site's schedules and the first five projected due times.
// Each result is printed as it comes, and the program returns 1 when arguments are missing and 0
// after the last step.
TraceConfiguration.Register();
// Both the connection string and the site id are required, and they are read by position, so a
// single argument is rejected here.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <connection string> <site id>");
    return 1;
}
string connectionString = args[0];
string siteID = args[1];

CheckCallsBll bll = new CheckCallsBll(connectionString);
Console.WriteLine(bll.ZVersion());
int connection = bll.TestConnection(out string response);
// TrimEnd drops trailing whitespace and line breaks from the response, so the output has no blank
// lines after it.
Console.WriteLine("TestConnection: {0}{1}{2}", connection, Environment.NewLine, response.TrimEnd());
Console.WriteLine("Default tolerances: {0} minutes early, {1} minutes late", bll.DefaultToleranceEarly, bll.DefaultToleranceLate);

CheckCallSchedule schedule = new CheckCallSchedule(bll.DefaultToleranceEarly, bll.DefaultToleranceLate) { SiteID = siteID, Name = "Rounds", Modified = true };
schedule.TemporalExpression = new TemporalExpression
{
    FreqType = FreqTypes.Daily, FreqInterval = 1, FreqSubdayType = FreqSubdayTypes.Hours, FreqSubdayInterval = 2,
    ActiveStartTime = new TimeSpan(8, 0, 0), ActiveEndTime = new TimeSpan(18, 0, 0), Modified = true
};
Console.WriteLine("New schedule: {0}", schedule.TemporalExpression.GetDescription());
// C# evaluates arguments left to right, so the id is read after SaveCheckCallSchedule has run and
// shows the value the save left in the schedule.
Console.WriteLine("SaveCheckCallSchedule: {0} (id {1})", bll.SaveCheckCallSchedule(schedule), schedule.CheckCallScheduleID);

CheckCallsBll site = new CheckCallsBll(connectionString, siteID);
foreach (CheckCallSchedule s in site.CheckCallSchedules.Items)
{
    Console.WriteLine("Schedule {0} '{1}': {2}", s.CheckCallScheduleID, s.Name, s.TemporalExpression.GetDescription());
}
foreach (CheckCallProjectedDueTime due in site.GetCheckCallProjectedDueTimes(siteID).Items.Take(5))
{
    Console.WriteLine("Due {0:yyyy-MM-dd HH:mm} (from {1:HH:mm} to {2:HH:mm:ss})", due.DueTime, due.DueTimeEarly, due.DueTimeLate);
}

Console.WriteLine("Check call: {0}", bll.CheckCallReceivedForSite(siteID, 1001, false, 0, "All quiet"));
Console.WriteLine("Distress call: {0}", bll.CheckCallReceivedForSite(siteID, 1001, true, 0, "Intruder at gate 3"));

bll.VirtualTime = DateTime.Now.AddDays(1);
Console.WriteLine("CheckMissedCheckCalls: {0}", bll.CheckMissedCheckCalls());
return 0;
