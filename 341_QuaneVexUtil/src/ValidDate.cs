/*
 * Checks whether a date falls within a given number of days before now, in local time.
 */
namespace QuaneVex.Util;

public class ValidDate
{
    public static bool DateWithinTimeSpan(DateTime date, double maxDaysAgo)
    {
        bool validDate = false;
        
        // maxDaysAgo is truncated here, so 2.7 matches the calendar day two days ago. daysPassed
        // below keeps its fraction, rounded to one decimal.
        DateTime newestDate = DateTime.Now.AddDays(-(int)maxDaysAgo);
        double daysPassed = Math.Round((DateTime.Now - date.ToLocalTime()).TotalDays, 1);
        
        if (daysPassed < maxDaysAgo || newestDate.Date == date.Date)
        {
            validDate = true;
        }

        return validDate;
    }
}
