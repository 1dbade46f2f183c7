/*
 * Keeps startup logs and the external tools that downloads rely on. StartupDiagnostics appends
 * launch and error records under the app data folder, and ShowFatal adds a message box after
 * logging. ToolInstaller keeps yt-dlp, Deno, FFmpeg with ffprobe, and aria2c in the tools folder.
 * Each Ensure method takes its own semaphore and checks the file against a minimum size; if the
 * check fails, it downloads through one shared HttpClient into a side file that replaces the
 * target only after passing a size check, and extracts archives by entry name. The remaining
 * helpers add cookie-dependent yt-dlp arguments and declare the preview provider delegates used by
 * the part-range dialog.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace DalsaTia;

public static class StartupDiagnostics
{
    public static string LogPath
        => Path.Combine(AppSettings.AppDataDir, "startup-error.log");

    public static string LaunchLogPath
        => Path.Combine(AppSettings.AppDataDir, "launch.log");

    /// <summary>
    /// Unlike ReportFatal, this is not guarded, so a failure to create the folder or append the
    /// line reaches the caller.
    /// </summary>
    public static void TouchLaunchLog()
    {
        Directory.CreateDirectory(AppSettings.AppDataDir);
        File.AppendAllText(LaunchLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] GUI launch requested{Environment.NewLine}", Encoding.UTF8);
    }

    /// <summary>
    /// Every error is swallowed, so logging from inside a catch block, as NativeHost does, cannot
    /// replace the exception being reported.
    /// </summary>
    public static void ReportFatal(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.AppDataDir);
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}", Encoding.UTF8);
        }
        catch
        {
        }
    }

    public static void ShowFatal(Exception ex)
    {
        ReportFatal(ex);
        // The text is English only when DefaultUiLanguage returns "en"; any other value gets the
        // Russian text.
        System.Windows.MessageBox.Show(
            AppSettings.DefaultUiLanguage() == "en"
                ? "AllaZo Media Downloader could not start.\n\n" + ex.Message + "\n\nError log:\n" + LogPath
                : "AllaZo Media Downloader не смог запуститься.\n\n" + ex.Message + "\n\nЛог ошибки:\n" + LogPath,
            "AllaZo Media Downloader",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}

public sealed class ToolInstaller
{
    /// <summary>
    /// Static, so every installer shares this client and its default headers.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly Action<string> _log;
    private readonly Func<string, string, string> _localize;
    /// <summary>
    /// The locks belong to each instance, so they serialise calls for the same tool only within one
    /// installer. Different tools can install in parallel.
    /// </summary>
    private readonly SemaphoreSlim _ytDlpLock = new(1, 1);
    private readonly SemaphoreSlim _ffmpegLock = new(1, 1);
    private readonly SemaphoreSlim _aria2Lock = new(1, 1);

    public string YtDlpPath => Path.Combine(AppSettings.ToolsDir, "yt-dlp.exe");
    public string FfmpegPath => Path.Combine(AppSettings.ToolsDir, "ffmpeg.exe");
    public string FfprobePath => Path.Combine(AppSettings.ToolsDir, "ffprobe.exe");
    public string Aria2Path => Path.Combine(AppSettings.ToolsDir, "aria2c.exe");
    public string DenoPath => Path.Combine(AppSettings.ToolsDir, "deno.exe");
    private string YtDlpConfigPath => Path.Combine(AppSettings.ToolsDir, "yt-dlp.conf");
    private string YtDlpUpdateMarkerPath => Path.Combine(AppSettings.ToolsDir, "yt-dlp.checked");

    public ToolInstaller(Action<string> log, Func<string, string, string> localize)
    {
        _log = log;
        _localize = localize;
        // The check keeps a second installer from adding the user agent again to the shared
        // client; GitHub's API rejects requests without one.
        if (!Client.DefaultRequestHeaders.UserAgent.Any())
            Client.DefaultRequestHeaders.UserAgent.ParseAdd("DalsaTia/1.5");
    }

    public async Task EnsureYtDlpAsync(bool force, CancellationToken token)
    {
        // Waiting happens before the try block, so a wait cancelled by the token never releases a
        // lock it did not take.
        await _ytDlpLock.WaitAsync(token);
        try
        {
            // Example: a marker last written eight days ago is older than the seven-day cutoff, so
            // yt-dlp is downloaded again even if the existing file passes the 1,000,000-byte
            // check.
            var shouldUpdate = force || !File.Exists(YtDlpUpdateMarkerPath) || File.GetLastWriteTimeUtc(YtDlpUpdateMarkerPath) < DateTime.UtcNow.AddDays(-7);
            if (shouldUpdate || !IsValidFile(YtDlpPath, 1_000_000))
            {
                _log(L("Скачиваю актуальный yt-dlp...", "Downloading the latest yt-dlp..."));
                await DownloadFileAsync("https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe", YtDlpPath, 1_000_000, token);
                // The marker is written only after DownloadFileAsync returns, so a failed download
                // is retried on the next call.
                File.WriteAllText(YtDlpUpdateMarkerPath, DateTime.UtcNow.ToString("O"));
                _log(L("yt-dlp готов.", "yt-dlp is ready."));
            }
            // Deno and the config are checked on every call, not only after a download, and still
            // under the yt-dlp lock.
            await EnsureDenoAsync(token);
            EnsureYtDlpConfig();
        }
        finally
        {
            _ytDlpLock.Release();
        }
    }

    private async Task EnsureDenoAsync(CancellationToken token)
    {
        if (IsValidFile(DenoPath, 5_000_000))
            return;

        _log(L("Скачиваю Deno для обработки YouTube...", "Downloading Deno for YouTube processing..."));
        // The GUID in the name keeps this archive apart from any other temporary download in the
        // tools folder.
        var zipPath = TempToolPath("deno", ".zip");
        try
        {
            const string url = "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip";
            await DownloadFileAsync(url, zipPath, 5_000_000, token);

            using var archive = ZipFile.OpenRead(zipPath);
            ExtractNamedEntry(archive, "deno.exe", DenoPath);
        }
        finally
        {
            // The archive is removed whether extraction succeeds or throws; the extracted
            // executable is then checked separately.
            TryDeleteFile(zipPath);
        }

        if (!IsValidFile(DenoPath, 5_000_000))
            throw new InvalidOperationException(L("В архиве Deno не найден deno.exe.", "deno.exe was not found in the Deno archive."));

        _log(L("Deno готов.", "Deno is ready."));
    }

    private void EnsureYtDlpConfig()
    {
        // The path is written with forward slashes. The file is rewritten only when it does not
        // already name this path, so moving the tools folder updates it, and the rewrite replaces
        // the whole file.
        var denoPath = DenoPath.Replace('\\', '/');
        var config = $"--js-runtimes{Environment.NewLine}deno:{denoPath}{Environment.NewLine}";
        if (!File.Exists(YtDlpConfigPath)
            || !File.ReadAllText(YtDlpConfigPath).Contains("deno:" + denoPath, StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllText(YtDlpConfigPath, config);
        }
    }

    public async Task EnsureFFmpegAsync(CancellationToken token)
    {
        await _ffmpegLock.WaitAsync(token);
        try
        {
            // A leftover archive with this fixed name is removed on every call, before the check,
            // whether or not a download follows.
            TryDeleteFile(Path.Combine(AppSettings.ToolsDir, "ffmpeg.zip"));
            // Both executables must meet their size floors. If either one fails, the whole archive
            // is downloaded and both are extracted again.
            if (IsValidFile(FfmpegPath, 5_000_000) && IsValidFile(FfprobePath, 1_000_000))
                return;

            _log(L("Для объединения видео и аудио нужен FFmpeg. Скачиваю один раз...", "FFmpeg is required to merge video and audio. Downloading it once..."));
            var zipPath = TempToolPath("ffmpeg", ".zip");
            try
            {
                const string url = "https://github.com/yt-dlp/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";
                await DownloadFileAsync(url, zipPath, 20_000_000, token);

                using var archive = ZipFile.OpenRead(zipPath);
                ExtractNamedEntry(archive, "ffmpeg.exe", FfmpegPath);
                ExtractNamedEntry(archive, "ffprobe.exe", FfprobePath);
            }
            finally
            {
                TryDeleteFile(zipPath);
            }

            // Only ffmpeg.exe is checked here because a missing ffprobe.exe has already made
            // ExtractNamedEntry throw.
            if (!IsValidFile(FfmpegPath, 5_000_000))
                throw new InvalidOperationException(L("В архиве FFmpeg не найден ffmpeg.exe.", "ffmpeg.exe was not found in the FFmpeg archive."));

            _log(L("FFmpeg готов.", "FFmpeg is ready."));
        }
        finally
        {
            _ffmpegLock.Release();
        }
    }

    public async Task EnsureAria2Async(bool force, CancellationToken token)
    {
        await _aria2Lock.WaitAsync(token);
        try
        {
            if (!force && IsValidFile(Aria2Path, 500_000))
                return;

            _log(L("Скачиваю aria2c для быстрой многопоточной загрузки...", "Downloading aria2c for faster multi-connection downloads..."));
            // The latest release's metadata is read to find the asset. The first asset whose name
            // contains win-64bit and ends in .zip is taken in listed order, and a missing assets
            // or name property makes GetProperty throw.
            await using var apiStream = await Client.GetStreamAsync("https://api.github.com/repos/aria2/aria2/releases/latest", token);
            using var apiJson = await JsonDocument.ParseAsync(apiStream, cancellationToken: token);
            string? downloadUrl = null;
            foreach (var asset in apiJson.RootElement.GetProperty("assets").EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString() ?? "";
                if (name.Contains("win-64bit", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    downloadUrl = asset.GetProperty("browser_download_url").GetString();
                    break;
                }
            }
            if (downloadUrl is null) throw new InvalidOperationException(L("Не найден Windows x64 архив aria2c.", "The aria2c Windows x64 archive was not found."));

            var zipPath = TempToolPath("aria2c", ".zip");
            try
            {
                await DownloadFileAsync(downloadUrl, zipPath, 1_000_000, token);
                using var archive = ZipFile.OpenRead(zipPath);
                ExtractNamedEntry(archive, "aria2c.exe", Aria2Path);
            }
            finally
            {
                TryDeleteFile(zipPath);
            }

            // The executable's floor of 500,000 bytes is lower than the 1,000,000 bytes required
            // of the archive it comes from.
            if (!IsValidFile(Aria2Path, 500_000)) throw new InvalidOperationException(L("В загруженном архиве не найден aria2c.exe.", "aria2c.exe was not found in the downloaded archive."));
            _log(L("aria2c готов.", "aria2c is ready."));
        }
        finally { _aria2Lock.Release(); }
    }

    /// <summary>
    /// The size floor rejects empty or truncated files. Any exception, such as one from an invalid
    /// path, counts as the file not being present.
    /// </summary>
    private static bool IsValidFile(string path, long minSize)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length >= minSize;
        }
        catch { return false; }
    }

    private static string TempToolPath(string prefix, string extension)
    {
        // Characters not allowed in file names become underscores. Example: prefix "deno" with
        // extension ".zip" gives "deno.<32 hex digits>.zip" in the tools folder.
        var safePrefix = new string(prefix.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        return Path.Combine(AppSettings.ToolsDir, $"{safePrefix}.{Guid.NewGuid():N}{extension}");
    }

    private async Task DownloadFileAsync(string url, string target, long minSize, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The body goes to a uniquely named side file, so the target is replaced only by a
        // complete download that meets the size floor.
        var tmp = target + $".{Guid.NewGuid():N}.download";
        try
        {
            // ResponseHeadersRead lets the body be copied as a stream instead of being buffered in
            // memory first.
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // Both streams are closed before the size is read and the file is moved, so no open
            // handle blocks the move.
            await using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var output = File.Create(tmp))
                await input.CopyToAsync(output, token);

            var size = new FileInfo(tmp).Length;
            if (size < minSize)
                throw new InvalidOperationException(L($"Загруженный файл слишком мал: {size} байт.", $"The downloaded file is too small: {size} bytes."));

            // An existing target stays usable until this single move replaces it.
            File.Move(tmp, target, overwrite: true);
        }
        finally
        {
            // After a successful move, the side file no longer exists. On failure or cancellation,
            // the partial file is removed here.
            TryDeleteFile(tmp);
        }
    }

    /// <summary>
    /// Best effort: a missing file or any delete error is ignored.
    /// </summary>
    internal static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private void ExtractNamedEntry(ZipArchive archive, string fileName, string target)
    {
        // Entries match by file name alone, so the executable may sit in any folder inside the
        // archive, and the first match wins.
        var entry = archive.Entries.FirstOrDefault(e =>
            string.Equals(Path.GetFileName(e.FullName), fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(L("В архиве не найден " + fileName + ".", fileName + " was not found in the archive."));

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        entry.ExtractToFile(target, overwrite: true);
    }

    private string L(string ru, string en) => _localize(ru, en);
}

internal static class YouTubeRequestOptions
{
    internal static void AddAuthenticatedClients(List<string> args)
    {
        // Cookies are recognised by either cookie option or by an argument starting with "Cookie:
        // ", as a forwarded header value would. Only then are the extra client arguments appended,
        // and calling this twice appends them twice.
        if (args.Any(arg =>
                arg.Equals("--cookies-from-browser", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--cookies", StringComparison.OrdinalIgnoreCase)
                || arg.StartsWith("Cookie: ", StringComparison.OrdinalIgnoreCase)))
        {
            args.AddRange(["--extractor-args", "youtube:player_client=default,web_safari"]);
        }
    }
}

/// <summary>
/// Returns a path to an image of the frame at the position; the part-range dialog loads it through
/// a Uri.
/// </summary>
internal delegate Task<string> MediaPreviewFrameProvider(TimeSpan position, CancellationToken token);

/// <summary>
/// Yields the source whose Duration the part-range dialog displays and copies into an empty End
/// box.
/// </summary>
internal delegate Task<MediaPreviewSource> MediaPreviewSourceProvider(CancellationToken token);
