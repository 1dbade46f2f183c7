using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace DalsaTia;

public partial class MainWindow
{
    private static readonly string[] H264OutputArgs =
        ["-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart"];

    private async void DownloadPartButton_Click(object sender, RoutedEventArgs e)
        => await RunQueueAsync(QueueOperation.Media, true, false, SelectedTag(QualityBox, "best"));

    private async void DownloadThumbnailsButton_Click(object sender, RoutedEventArgs e)
        => await RunQueueAsync(QueueOperation.Thumbnails, false, false, SelectedTag(QualityBox, "best"));

    private async void DownloadSubtitlesButton_Click(object sender, RoutedEventArgs e)
        => await RunQueueAsync(QueueOperation.Subtitles, false, false, SelectedTag(QualityBox, "best"));

    /// <summary>
    /// Asks the range in a dialog, then cuts it with ffmpeg from the source yt-dlp resolved. A
    /// cancelled dialog skips the row.
    /// </summary>
    private async Task<bool> DownloadPartAsync(DownloadItem item, CancellationToken token)
    {
        await EnsureYtDlpForRunAsync(token);
        await _tools.EnsureFFmpegAsync(token);
        item.Source = null;
        var frames = new List<string>();
        MediaPreviewSourceProvider sourceProvider = async sourceToken => item.Source ??= await ResolvePreviewSourceAsync(item, sourceToken);
        MediaPreviewFrameProvider frameProvider = async (position, frameToken) =>
        {
            var frame = await ExtractPreviewFrameAsync(item, await sourceProvider(frameToken), position, frameToken);
            frames.Add(frame);
            return frame;
        };

        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        var dialog = new PartRangeDialog(item.DisplayName, sourceProvider, frameProvider, T) { Owner = this };
        var accepted = dialog.ShowDialog() == true;
        frames.ForEach(TryDeleteFile);
        if (!accepted)
            return false;

        await WaitIfPausedAsync(item, token);
        var source = await sourceProvider(token);
        var duration = dialog.End - dialog.Start;
        var outputDir = _settings.OutputDir;
        Directory.CreateDirectory(outputDir);
        var name = SafeNameRegex.Replace($"{item.DisplayName} [{MediaTime.Format(dialog.Start)}-{MediaTime.Format(dialog.End)}]", "_").Trim();
        var target = Path.Combine(outputDir, name + ".mp4");
        var args = BuildVideoSegmentArgs(item, source.Url, dialog.Start.TotalSeconds, duration.TotalSeconds);
        args.AddRange(H264OutputArgs);
        args.Add(target);
        item.Status = T("Скачивается", "Downloading");
        await RunFfmpegAsync(item, args, duration.TotalSeconds, token);
        item.OutputPath = target;
        return true;
    }

    private async Task<MediaPreviewSource> ResolvePreviewSourceAsync(DownloadItem item, CancellationToken token)
    {
        var height = int.TryParse(item.Quality, NumberStyles.None, CultureInfo.InvariantCulture, out var limit) ? $"[height<={limit}]" : "";
        var args = new List<string> { "--no-playlist", "--no-warnings", "-f", $"b{height}[vcodec!=none][acodec!=none]/b", "--dump-single-json" };
        AddYtDlpRequestArgs(args, item, CookieBrowser(item));
        args.AddRange(["--", item.Url]);
        var json = "";
        var lastError = "";
        var exitCode = await RunProcessAsync(item, _tools.YtDlpPath, args, line =>
        {
            if (line.StartsWith('{'))
                json = line;
            else
                AppendLog(line);
            if (line.StartsWith("ERROR:", StringComparison.Ordinal))
                lastError = line;
        }, token);
        if (exitCode != 0 || json.Length == 0)
            throw new InvalidOperationException(lastError.Length > 0 ? lastError : T("yt-dlp не нашёл источник видео.", "yt-dlp found no video source."));

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var url = root.TryGetProperty("url", out var urlElement) ? urlElement.GetString() ?? "" : "";
        if (url.Length == 0)
            throw new InvalidOperationException(T("У видео нет одного файла со звуком и картинкой.", "The video has no single file with both picture and sound."));
        var seconds = root.TryGetProperty("duration", out var durationElement) && durationElement.ValueKind == JsonValueKind.Number ? durationElement.GetDouble() : 0;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("http_headers", out var headersElement) && headersElement.ValueKind == JsonValueKind.Object)
            foreach (var header in headersElement.EnumerateObject().Where(header => header.Value.ValueKind == JsonValueKind.String))
                headers[header.Name] = header.Value.GetString()!;
        if (string.IsNullOrWhiteSpace(item.Title) && root.TryGetProperty("title", out var titleElement))
            item.Title = titleElement.GetString() ?? "";
        return new MediaPreviewSource(url, TimeSpan.FromSeconds(seconds), headers);
    }

    private async Task<string> ExtractPreviewFrameAsync(DownloadItem item, MediaPreviewSource source, TimeSpan position, CancellationToken token)
    {
        var frame = Path.Combine(Path.GetTempPath(), $"dalsatia-frame-{Guid.NewGuid():N}.jpg");
        var args = new List<string> { "-y", "-hide_banner", "-ss", position.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) };
        AddFfmpegGenericRequestArgs(args, item, source.Url);
        args.AddRange(["-i", source.Url, "-frames:v", "1", "-q:v", "3", frame]);
        var exitCode = await RunProcessAsync(item, _tools.FfmpegPath, args, _ => { }, token);
        if (exitCode != 0 || !File.Exists(frame))
            throw new InvalidOperationException(T("Не удалось получить кадр.", "Could not get the frame."));
        return frame;
    }

    /// <summary>
    /// Passes the source's own headers and the row's User-Agent, Referer and Cookie to ffmpeg, as
    /// input options for an http(s) source; the row's values win over the source's.
    /// </summary>
    private static void AddFfmpegGenericRequestArgs(List<string> args, DownloadItem item, string sourceUrl)
    {
        if (!sourceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !sourceUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in item.Source?.Headers ?? new Dictionary<string, string>())
            headers[header.Key] = header.Value;
        foreach (var name in new[] { "User-Agent", "Referer", "Cookie" })
            if (item.RequestHeaders.TryGetValue(name, out var value))
                headers[name] = value;
        if (headers.Count > 0)
            args.AddRange(["-headers", string.Concat(headers.Select(header => $"{header.Key}: {header.Value}\r\n"))]);
    }

    private async Task<string> EncodeH264Async(DownloadItem item, string source, CancellationToken token)
    {
        if (!File.Exists(source))
            return source;
        await WaitIfPausedAsync(item, token);
        item.Status = T("Кодирую H.264", "Encoding H.264");
        item.Progress = 0;
        var target = Path.ChangeExtension(source, ".mp4");
        var encoding = Path.ChangeExtension(source, ".h264.mp4");
        await RunFfmpegAsync(item, ["-y", "-hide_banner", "-i", source, .. H264OutputArgs, encoding], 0, token);
        TryDeleteFile(source);
        File.Move(encoding, target, true);
        return target;
    }

    /// <summary>
    /// Runs ffmpeg with its stats driving the row: time against the duration for progress, the
    /// speed factor for the remaining time, size over elapsed time for the transfer rate. A
    /// duration of 0 is taken from ffmpeg's own Duration line.
    /// </summary>
    private async Task RunFfmpegAsync(DownloadItem item, List<string> args, double durationSeconds, CancellationToken token)
    {
        var lastLine = "";
        var exitCode = await RunProcessAsync(item, _tools.FfmpegPath, args, line =>
        {
            AppendLog(line);
            lastLine = line;
            var duration = FfmpegDurationRegex.Match(line);
            if (durationSeconds <= 0 && duration.Success)
                durationSeconds = FfmpegSeconds(duration.Groups["time"].Value);
            var progress = FfmpegProgressRegex.Match(line);
            if (!progress.Success)
                return;

            var time = FfmpegSeconds(progress.Groups["time"].Value);
            var speed = ParseNumber(progress.Groups["speed"].Value);
            if (durationSeconds > 0)
            {
                item.Progress = Math.Clamp(time * 100 / durationSeconds, 0, 100);
                if (speed > 0)
                    item.RemainingText = MediaTime.Format(TimeSpan.FromSeconds((durationSeconds - time) / speed));
            }
            var size = FfmpegSizeRegex.Match(line);
            var elapsed = FfmpegElapsedRegex.Match(line);
            if (size.Success && elapsed.Success && FfmpegSeconds(elapsed.Groups["time"].Value) is > 0 and var seconds)
                UpdateSpeed(item, ParseBytes(size) / seconds);
            ReportItemProgress(item);
        }, token);
        if (exitCode != 0)
            throw new InvalidOperationException(lastLine.Length > 0 ? lastLine : T($"ffmpeg завершился с кодом {exitCode}.", $"ffmpeg exited with code {exitCode}."));
    }

    private static double FfmpegSeconds(string value)
        => TimeSpan.TryParse(value.Replace(',', '.'), CultureInfo.InvariantCulture, out var time) ? time.TotalSeconds : 0;
}
