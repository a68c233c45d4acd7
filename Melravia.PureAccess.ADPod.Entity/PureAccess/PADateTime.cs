/*
 * Splits a date and time into parts, with the day of week and the month as strings and MonthValue
 * as a number; there are no fields for milliseconds or offset.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class PADateTime
    {
        public string DayOfWeek { get; set; }
        public int DayOfMonth { get; set; }
        public int DayOfYear { get; set; }
        public int Year { get; set; }
        public int MonthValue { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Hour { get; set; }
        public string Month { get; set; }
    }
}
