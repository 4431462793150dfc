/*
 * Turns numbers into short display text: byte sizes scaled by 1024, counts that use the singular
 * word only for exactly one, and Unix-millisecond times shown in local time and labelled by
 * calendar day.
 */
namespace Shutter.Core;

/// <summary>
/// Small formatting helpers.
/// </summary>
public static class Fmt
{
    public static string Size(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var i = 0;
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        // 1536 bytes is divided once to 1.5, which is below 10, so it prints "1.50 KB"; plain byte
        // counts never get decimals.
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00") + " " + units[i];
    }

    public static string Count(long n, string one, string many) => n == 1 ? "1 " + one : $"{n:N0} {many}";

    /// <summary>Clock time in local time, for "19 Apr, 14:23".</summary>
    public static DateTime Local(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string When(long unixMs)
    {
        var t = Local(unixMs);
        var days = (int)(DateTime.Now.Date - t.Date).TotalDays;
        if (days == 0) return "Today, " + t.ToString("HH:mm");
        if (days == 1) return "Yesterday, " + t.ToString("HH:mm");
        return t.Year == DateTime.Now.Year ? t.ToString("d MMM, HH:mm") : t.ToString("d MMM yyyy, HH:mm");
    }
}
