namespace Nova.Ui;

/// <summary>Durations as people read them.</summary>
public static class Fmt
{
    /// <summary>"45 min" or "1h 30m" from seconds; empty when unknown.</summary>
    public static string Mins(int? seconds)
    {
        if (seconds is not > 0) return "";
        int min = (int)Math.Round(seconds.Value / 60.0);
        return min < 60 ? $"{Math.Max(1, min)} min" : $"{min / 60}h {min % 60}m";
    }

    /// <summary>A clock position: "4:05", or "1:02:03" from an hour on.</summary>
    public static string Duration(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}
