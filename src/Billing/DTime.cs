using System;

/// <summary>A date and time as the billing code passes it around.</summary>
public class DTime
{
    public DateTime Value { get; private set; }

    public DTime(DateTime value) { Value = value; }

    public static DTime Now { get { return new DTime(DateTime.Now); } }

    public static string ToyyyyMMdd(DTime time, string separator)
    {
        return time.Value.ToString("yyyy" + separator + "MM" + separator + "dd");
    }

    public static string IntervalText(DateTime from, DateTime to)
    {
        return from.ToString("MM/dd/yyyy") + " - " + to.ToString("MM/dd/yyyy");
    }
}
