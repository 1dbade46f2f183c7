/*
 * Parses duration text in three forms (a number with an h, m, s or ms suffix, an m:s or h:m:s
 * clock, or bare seconds) and renders durations as an h:mm:ss string. Normalize chains the two and
 * returns an empty string for any input TryParse rejects.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DalsaTia;

internal static class MediaTime
{
    public static string Format(TimeSpan value)
    {
        // Drops fractional seconds and clamps negatives to zero, so 90.7 seconds formats as
        // 0:01:30. Hours are not wrapped at 24.
        value = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(value.TotalSeconds)));
        return $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}";
    }

    public static string Normalize(string value)
    {
        if (TryParse(value, out var parsed))
        {
            return Format(parsed);
        }

        return "";
    }

    public static bool TryParse(string value, out TimeSpan result)
    {
        result = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Commas become dots, so "1,5m" reads as 1.5 under the invariant culture and gives 90
        // seconds.
        var raw = value.Trim().ToLowerInvariant().Replace(',', '.');
        // "ms" ends in 's', so it must be tested before the plain 's' arm, otherwise "500ms" would
        // be read as seconds.
        double unit = raw[^1] switch
        {
            'h' => 3600,
            'm' => 60,
            's' when raw.EndsWith("ms", StringComparison.Ordinal) => 0.001,
            's' => 1,
            _ => 0
        };
        if (unit > 0)
        {
            // "ms" strips two characters and other suffixes strip one. A bare "m" leaves an empty
            // number, which fails to parse and falls through to the later forms.
            var number = raw.EndsWith("ms", StringComparison.Ordinal) ? raw[..^2] : raw[..^1];
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var scalar) && scalar >= 0 && scalar * unit < TimeSpan.MaxValue.TotalSeconds)
            {
                result = TimeSpan.FromSeconds(scalar * unit);
                return true;
            }
        }

        var parts = raw.Split(':');
        if (parts.Length is >= 2 and <= 3 && parts.All(part => int.TryParse(part, out _)))
        {
            var numbers = parts.Select(int.Parse).ToArray();
            // With two parts the value is minutes:seconds, so "5:30" is 5 minutes 30 seconds.
            var hours = parts.Length == 3 ? numbers[0] : 0;
            var minutes = parts.Length == 3 ? numbers[1] : numbers[0];
            var seconds = parts.Length == 3 ? numbers[2] : numbers[1];
            if (hours >= 0 && hours < (int)TimeSpan.MaxValue.TotalHours && minutes is >= 0 and < 60 && seconds is >= 0 and < 60)
            {
                result = new TimeSpan(hours, minutes, seconds);
                return true;
            }
        }

        // Unsuffixed numbers such as "12" reach this point and count as seconds.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var bareSeconds) && bareSeconds >= 0 && bareSeconds < TimeSpan.MaxValue.TotalSeconds)
        {
            result = TimeSpan.FromSeconds(bareSeconds);
            return true;
        }

        return false;
    }
}
