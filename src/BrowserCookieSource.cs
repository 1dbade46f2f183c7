/*
 * Turns a requested browser name into one of a fixed set of lowercase identifiers. Normalize
 * trims, lowercases, maps hyphens to underscores and turns anything outside the list into an empty
 * string. Resolve treats empty, "auto" and "none" as a request to detect the browser. Detection
 * reads the https handler from the registry, trying several sources in order until one yields a
 * known browser.
 */
using Microsoft.Win32;

namespace DalsaTia;

internal static class BrowserCookieSource
{
    public static string Resolve(string? requested = null)
    {
        var normalized = Normalize(requested);
        // Unknown names fall through to detection too, because Normalize has already reduced them
        // to "": "Microsoft-Edge" becomes "microsoft_edge", which is not listed, so the result is
        // "".
        return string.IsNullOrWhiteSpace(normalized) || normalized is "auto" or "none"
            ? DetectDefaultBrowser()
            : normalized;
    }

    public static string Normalize(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant().Replace('-', '_');
        return normalized switch
        {
            "auto" or "none" or "edge" or "brave" or "opera" or "whale" or
                "chrome" or "chromium" or "firefox" or "vivaldi" => normalized,
            _ => ""
        };
    }

    private static string DetectDefaultBrowser()
    {
        const string userChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
        var progId = ReadRegistryString(Registry.CurrentUser, userChoice, "ProgId");
        var resolved = FromIdentity(progId);
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        // If the ProgId's own name matched nothing, its open command under ClassesRoot is tried,
        // since that command line usually contains the browser's executable path.
        if (!string.IsNullOrWhiteSpace(progId))
            resolved = FromIdentity(ReadRegistryString(
                Registry.ClassesRoot, progId + @"\shell\open\command", ""));
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        resolved = FromIdentity(ReadRegistryString(
            Registry.CurrentUser, @"Software\Classes\https\shell\open\command", ""));
        // This is the last fallback, and it can still return "" when no source matches.
        return string.IsNullOrWhiteSpace(resolved)
            ? FromIdentity(ReadRegistryString(Registry.ClassesRoot, @"https\shell\open\command", ""))
            : resolved;
    }

    /// <summary>
    /// A missing key, a value that is not a string, or any exception all yield "", so the caller
    /// simply moves on to its next source.
    /// </summary>
    private static string ReadRegistryString(RegistryKey root, string path, string name)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return key?.GetValue(name) as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Order matters: "chromium" is checked before "chrome" because it contains it, so
    /// "ChromiumHTM" maps to "chromium" rather than "chrome".
    /// </summary>
    private static string FromIdentity(string? value)
    {
        var lower = (value ?? "").ToLowerInvariant();
        if (lower.Contains("brave")) return "brave";
        if (lower.Contains("vivaldi")) return "vivaldi";
        if (lower.Contains("opera")) return "opera";
        if (lower.Contains("firefox")) return "firefox";
        if (lower.Contains("msedge") || lower.Contains("microsoftedge") ||
            lower.Contains("edgehtm")) return "edge";
        if (lower.Contains("chromium")) return "chromium";
        if (lower.Contains("chrome")) return "chrome";
        if (lower.Contains("whale")) return "whale";
        return "";
    }
}
