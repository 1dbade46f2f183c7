/*
 * Holds the compiled patterns and lookup tables the window uses to read values out of text. The
 * patterns find URLs, percentages, download speeds and totals, and ffmpeg duration, time, size and
 * speed values. Others clean file names and find installer links and versions. The tables cover
 * Google Workspace placeholder files, three of which map to export formats. One method builds the
 * ffmpeg arguments for cutting a single video segment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DalsaTia;

public partial class MainWindow : Window
{
    private static readonly Regex UrlRegex = new(
        @"(?ix)
        \b
        (?:(?:https?://)|(?:www\.)|(?:[a-z0-9](?:[a-z0-9-]{0,62}\.)+[a-z]{2,63}/))
        [^\s<>'""]+
        ",
        RegexOptions.Compiled);

    /// <summary>
    /// Uses the same three prefixes as UrlRegex but is anchored at the start, so it tests only how
    /// a string begins.
    /// </summary>
    private static readonly Regex StandaloneUrlRegex = new(
        @"(?ix)
        ^
        (?:https?://|www\.|[a-z0-9](?:[a-z0-9-]{0,62}\.)+[a-z]{2,63}/)
        ",
        RegexOptions.Compiled);

    /// <summary>
    /// The lookbehind keeps digits from being cut out of a longer number: "1234%" gives no match,
    /// while "45.5 %" captures "45.5".
    /// </summary>
    private static readonly Regex PercentRegex = new(
        @"(?<!\d)(\d{1,3}(?:[.,]\d+)?)\s*%",
        RegexOptions.Compiled);

    /// <summary>
    /// "at 3.2MiB/s" yields value 3.2 and unit MiB; a "speed" or "DL" label needs ":" or "=" before
    /// the number.
    /// </summary>
    private static readonly Regex DownloadSpeedRegex = new(
        @"(?ix)
        (?:
            \bat\s+
            |
            \b(?:speed|DL)\s*[:=]\s*
        )
        (?<value>\d+(?:[.,]\d+)?)\s*
        (?<unit>[KMGTPE]?i?B)
        (?:/s|ps)?\b
        ",
        RegexOptions.Compiled);

    /// <summary>
    /// Reads a total such as "of ~120.5MiB"; the tilde is optional.
    /// </summary>
    private static readonly Regex DownloadTotalRegex = new(
        @"(?ix)
        \bof\s+
        (?:~\s*)?
        (?<value>\d+(?:[.,]\d+)?)\s*
        (?<unit>[KMGTPE]?i?B)
        \b
        ",
        RegexOptions.Compiled);

    private static readonly Regex FfmpegDurationRegex = new(
        @"(?ix)\bDuration:\s*(?<time>\d{1,4}:\d{2}:\d{2}(?:[.,]\d+)?)",
        RegexOptions.Compiled);

    /// <summary>
    /// frame=, time= and speed= must appear in that order, and time may be negative.
    /// </summary>
    private static readonly Regex FfmpegProgressRegex = new(
        @"(?ix)
        \bframe=\s*\d+.*?
        \btime=(?<time>-?\d{1,4}:\d{2}:\d{2}(?:[.,]\d+)?).*?
        \bspeed=\s*(?<speed>\d+(?:[.,]\d+)?)x\b
        ",
        RegexOptions.Compiled);

    private static readonly Regex FfmpegSizeRegex = new(
        @"(?ix)
        \bL?size=\s*
        (?<value>\d+(?:[.,]\d+)?)\s*
        (?<unit>[KMGTPE]?i?B)\b
        ",
        RegexOptions.Compiled);

    private static readonly Regex FfmpegElapsedRegex = new(
        @"(?ix)\belapsed=\s*(?<time>\d{1,4}:\d{2}:\d{2}(?:[.,]\d+)?)",
        RegexOptions.Compiled);

    /// <summary>
    /// The keyword is optional and \D* skips any non-digits, so "Downloading 3/10" captures 3 and
    /// 10.
    /// </summary>
    private static readonly Regex FractionProgressRegex = new(
        @"(?i)\b(?:downloaded|downloading|merging|encoding)?\D*(\d{1,6})\s*/\s*(\d{1,6})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Consecutive invalid characters match as one run.
    /// </summary>
    private static readonly Regex SafeNameRegex = new(
        @"[<>:""/\\|?*\x00-\x1F]+",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures the whole href value plus a version of two to four numeric parts.
    /// </summary>
    private static readonly Regex SetupDownloadRegex = new(
        @"(?i)href\s*=\s*[""'](?<url>[^""']*DalsaTia_Setup_v(?<version>\d+(?:\.\d+){1,3})\.exe[^""']*)[""']");

    private static readonly Regex SetupVersionRegex = new(
        @"(?i)DalsaTia_Setup_v(?<version>\d+(?:\.\d+){1,3})\.exe",
        RegexOptions.Compiled);

    /// <summary>
    /// In "Clip [abcd1234].mp4" this matches " [abcd1234]": eight or more id characters, then an
    /// optional extension of up to 12 characters at the end.
    /// </summary>
    private static readonly Regex BracketedIdSuffixRegex = new(
        @"\s*\[[A-Za-z0-9_-]{8,}\](?=\s*(?:\.[^.\\/\s]{1,12})?\s*$)",
        RegexOptions.Compiled);

    /// <summary>
    /// In "report.pdf Document", group 1 keeps ".pdf" and drops the trailing type word.
    /// </summary>
    private static readonly Regex GoogleDriveFileTypeSuffixRegex = new(
        @"(?i)(\.[A-Za-z0-9]{2,8})\s+(?:Video|Image|Audio|Document|Archive|Видео|Изображение|Аудио|Документ|Архив)\s*$",
        RegexOptions.Compiled);

    private static readonly HashSet<string> GoogleWorkspacePlaceholderExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".gdoc",
            ".gsheet",
            ".gslides",
            ".gdraw",
            ".gform",
            ".gjam",
            ".gmap",
            ".gsite",
        };

    private static readonly string[] GoogleWorkspaceTypeNames =
    [
        "Google Docs",
        "Google Sheets",
        "Google Slides",
        "Google Drawings",
        "Google Forms",
        "Google Jamboard",
        "Google My Maps",
        "Google Sites",
    ];

    /// <summary>
    /// Only Docs, Sheets and Slides have export entries.
    /// </summary>
    private static readonly GoogleWorkspaceExportInfo[] GoogleWorkspaceExports =
    [
        new("document", "docx", ".docx", ".gdoc", "Google Docs", "Google Docs", "document"),
        new("spreadsheets", "xlsx", ".xlsx", ".gsheet", "Google Sheets", "Google Sheets", "spreadsheet"),
        new("presentation", "pptx", ".pptx", ".gslides", "Google Slides", "Google Slides", "presentation"),
    ];

    private sealed record GoogleWorkspaceExportInfo(
        string PathKind,
        string Format,
        string Extension,
        string PlaceholderExtension,
        string TypeName,
        string DefaultName,
        string MimeKind);

    private sealed record GoogleWorkspacePlaceholderExport(
        FileInfo File,
        GoogleWorkspaceExportInfo Export,
        string DocumentId,
        string Name);

    /// <summary>
    /// With -ss before -i, ffmpeg seeks the input, and -t after it limits the output length. The
    /// 0.### invariant format gives, for example, "12.5" with a dot in every locale. Only the first
    /// video stream and any audio streams are kept.
    /// </summary>
    private static List<string> BuildVideoSegmentArgs(
        DownloadItem item,
        string sourceUrl,
        double startSeconds,
        double durationSeconds)
    {
        var args = new List<string>
        {
            "-y",
            "-hide_banner",
            "-ss",
            startSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-rw_timeout",
            "30000000"
        };

        // These are added before -i so they apply to the input URL.
        AddFfmpegGenericRequestArgs(args, item, sourceUrl);
        args.AddRange([
            "-i", sourceUrl,
            "-t", durationSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-map", "0:v:0",
            "-map", "0:a?",
            "-sn",
            "-dn"]);
        return args;
    }
}
