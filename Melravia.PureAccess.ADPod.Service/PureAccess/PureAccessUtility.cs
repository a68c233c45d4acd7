/*
 * Converts Pure Access date parts into a DateTime, using MonthValue and DayOfMonth; a null input,
 * or parts that DateTime rejects (for example month 13), yield DateTime.MinValue instead of
 * throwing.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using System;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    public static class PureAccessUtility
    {
        public static DateTime ConvertFromPaDateTime(PADateTime paDateTime)
        {
            try
            {
                if ( null == paDateTime )
                    return DateTime.MinValue;
                return new DateTime(paDateTime.Year, paDateTime.MonthValue, paDateTime.DayOfMonth,
                    paDateTime.Hour, paDateTime.Minute, paDateTime.Second);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
