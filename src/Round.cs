/*
 * Rounds a float through double, and formats a TimeSpan as hours, minutes and seconds.
 */
using System;

public static class Round
{
    public static float RoundToDecimals(float value, int decimals)
    {
        return (float)Math.Round(value, decimals);
    }
}

public static class TimeSpanExtensions
{
    /// <summary>
    /// Hours, minutes and seconds, e.g. 01:02:03.
    /// </summary>
    public static string ToHMSString(this TimeSpan time)
    {
        // TotalHours is used, not Hours, so 25 hours gives 25:00:00 rather than 01:00:00.
        return string.Format("{0:00}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
    }
}
