/*
 * Handles the main window's queue, folder, extension-panel and update actions. Queue buttons and
 * the grid's context menu act on DownloadItem rows, and every file action goes through
 * SelectedOutputPaths or ExistingOutputPath to get paths on disk. The update path reads a JSON
 * manifest first and falls back to scraping the update page; either result yields an
 * AppUpdateInfo. That info drives DownloadAndStartInstallerAsync, which downloads, validates and
 * starts the installer, and the caller shuts the app down only when the installer was started. All
 * version checks rely on NormalizeVersion and CompareVersions, which treat missing trailing parts
 * as zero.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web;

namespace DalsaTia;

public partial class MainWindow : Window
{
    private async void QueueItemRetryButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from elements not bound to a DownloadItem, from items already removed
        // from the queue, and from items whose retry is disabled. Disabling retry before the await
        // keeps a second click from starting a parallel retry of the same item.
        if (sender is not FrameworkElement { DataContext: DownloadItem item } || !_items.Contains(item) || !item.CanRetry)
            return;

        item.CanRetry = false;
        try
        {
            await RetryQueueItemAsync(item);
        }
        finally
        {
            // Retry is turned back on even if the retry throws, but only for an item still in the
            // queue, so a removed item is left alone.
            if (_items.Contains(item))
                item.CanRetry = true;
        }
    }

    /// <summary>
    /// Does nothing for an item with no run state. Otherwise it signals the item's cancellation
    /// token and kills any process the item is running, then marks the row cancelled and no longer
    /// pausable.
    /// </summary>
    private void CancelQueueItemExecution(DownloadItem item)
    {
        var state = ItemState(item);
        if (state is null)
            return;

        // The run is resumed before cancellation is signalled, so the cancel acts on an item that
        // is no longer held paused.
        ResumeItemProcess(state);
        state.Cancellation.Cancel();
        Process? process;
        // The process reference is read under the state's lock, but the kill happens after the
        // lock is released, so the lock is not held while the process is being terminated.
        lock (state.Sync)
        {
            process = state.ActiveProcess;
        }
        if (process is not null)
            TryKill(process);
        item.Status = T("Отменено", "Cancelled");
        item.Detail = T("Операция отменена пользователем.", "Operation cancelled by the user.");
        item.CanPause = false;
    }

    private void QueueItemOpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DownloadItem item })
            return;

        // Prefers revealing the item's own output in Explorer. If that path is blank, it falls
        // back to opening the output folder, creating it first so Explorer has something to open.
        var outputPath = ExistingOutputPath(item);
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            ShowOutputPathInExplorer(outputPath);
            return;
        }

        Directory.CreateDirectory(_settings.OutputDir);
        OpenOutputPath(_settings.OutputDir);
    }

    private void PauseResumeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
            return;

        // Works as a toggle: while a run is busy, the same button pauses it or resumes it
        // depending on the current paused state.
        if (IsPaused())
            ResumeCurrentRun();
        else
            PauseCurrentRun();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing is blocked during a run so the queue and log are not emptied under active work.
        // It also cancels any pending title preview and resets the progress counters to zero.
        if (_busy)
            return;

        _previewTitleRun?.Cancel();
        UrlBox.Clear();
        _items.Clear();
        LogBox.Clear();
        UpdateOverallProgress(0, 0, 0);
        UpdateCountText();
        SetUiRunState(UiRunState.Ready);
        SetFooter(T("Готово", "Ready"));
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = T("Выберите папку сохранения", "Choose download folder"),
            InitialDirectory = Directory.Exists(OutputDirBox.Text) ? OutputDirBox.Text : AppSettings.DefaultOutputDir()
        };

        if (dialog.ShowDialog(this) == true)
        {
            OutputDirBox.Text = dialog.FolderName;
            SaveSettingsFromUi();
            // The new folder is saved before startup jobs are drained. The drain is not awaited,
            // so the click handler returns right away.
            _ = DrainStartupJobsAsync();
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Settings are saved first so _settings.OutputDir reflects whatever is currently typed,
        // and the folder is created so Explorer always has a target.
        SaveSettingsFromUi();
        Directory.CreateDirectory(_settings.OutputDir);
        Process.Start(new ProcessStartInfo("explorer.exe", _settings.OutputDir) { UseShellExecute = true });
    }

    private void QueueGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Records where the press happened so MouseMove can tell a drag from a click.
        _queueDragStartPoint = e.GetPosition(null);
    }

    private void QueueGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var original = e.OriginalSource as DependencyObject;
        var row = FindAncestor<DataGridRow>(original);
        // A right-click on an unselected row selects only that row, so the context menu acts on
        // it. A right-click on an already selected row keeps a multi-row selection intact.
        if (row?.Item is DownloadItem item && !row.IsSelected)
        {
            QueueGrid.SelectedItems.Clear();
            QueueGrid.SelectedItem = item;
        }
    }

    private void QueueGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        var current = e.GetPosition(null);
        var horizontal = Math.Abs(current.X - _queueDragStartPoint.X);
        var vertical = Math.Abs(current.Y - _queueDragStartPoint.Y);
        // A drag starts only once the pointer moves past the system drag threshold on at least one
        // axis. Smaller moves are treated as part of a click.
        if (horizontal < SystemParameters.MinimumHorizontalDragDistance && vertical < SystemParameters.MinimumVerticalDragDistance)
            return;

        var paths = SelectedOutputPaths();
        if (paths.Count == 0)
            return;

        // Rows with no output path on disk are dropped from the selection. The files are offered
        // to other applications as a file drop, with copy as the only allowed effect.
        var data = new DataObject(DataFormats.FileDrop, paths.ToArray());
        DragDrop.DoDragDrop(QueueGrid, data, DragDropEffects.Copy);
    }

    private void QueueContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The menu items are enabled from the first selected path only. Open and Show need just a
        // non-blank path, while Open With also needs that path to be an existing file.
        var firstPath = SelectedOutputPaths().FirstOrDefault();
        var hasFilePath = !string.IsNullOrWhiteSpace(firstPath);
        OpenDownloadedFileMenuItem.IsEnabled = hasFilePath;
        ShowDownloadedFileMenuItem.IsEnabled = hasFilePath;
        OpenDownloadedFileAsMenuItem.IsEnabled = hasFilePath && File.Exists(firstPath);
    }

    private void OpenDownloadedFileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var firstPath = SelectedOutputPaths().FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(firstPath))
            OpenOutputPath(firstPath);
    }

    private void OpenDownloadedFileAsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var firstPath = SelectedOutputPaths().FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(firstPath) && File.Exists(firstPath))
            OpenOutputPathAs(firstPath);
    }

    private void ShowDownloadedFileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var firstPath = SelectedOutputPaths().FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(firstPath))
            ShowOutputPathInExplorer(firstPath);
    }

    /// <summary>
    /// Builds the list in selection order, skips items whose output path is blank, and removes
    /// duplicates ignoring case. For example, "C:\A.mp4" and "c:\a.mp4" count as one path.
    /// </summary>
    private List<string> SelectedOutputPaths() => QueueGrid.SelectedItems
        .OfType<DownloadItem>()
        .Select(ExistingOutputPath)
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    private static void OpenOutputPath(string path)
    {
        // Shell execution hands the path to Windows, which opens it with the default handler for
        // its type.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private static void OpenOutputPathAs(string path)
    {
        // Shows the Windows "Open with" chooser for the file. The path is wrapped in quotes so
        // spaces in it survive the command line.
        Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL \"" + path + "\"")
        {
            UseShellExecute = true
        });
    }

    private static void ShowOutputPathInExplorer(string path)
    {
        // The /select switch opens the containing folder with the item highlighted instead of
        // opening the item itself.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
    }

    private void CopyExtensionPathButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(ExtensionDir);
        SetFooter(T("Путь к расширению скопирован.", "Extension path copied."));
    }

    private void ToggleExtensionButton_Click(object sender, RoutedEventArgs e)
    {
        SetExtensionPanelVisible(ExtensionPanel.Visibility != Visibility.Visible, true);
    }

    private void SetExtensionPanelVisible(bool visible, bool save)
    {
        ExtensionPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ToggleExtensionButton.Content = visible ? "-" : "+";
        ToggleExtensionButton.ToolTip = visible
            ? T("Скрыть блок расширения", "Hide extension block")
            : T("Показать блок расширения", "Show extension block");
        // Saving is skipped while settings are being loaded, so applying a stored value does not
        // write settings back in the middle of the load.
        if (save && !_loadingSettings)
        {
            _settings.ShowExtensionPanel = visible;
            SaveSettingsFromUi();
        }
    }

    private async void UrlBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Return)
            return;

        var keyboardModifiers = Keyboard.Modifiers;
        // Enter alone queues a normal media run, and Shift+Enter or Ctrl+Enter alone runs with
        // pauses. Any other modifier combination, such as Ctrl+Shift+Enter, is left unhandled for
        // the text box.
        var withPauses = keyboardModifiers == ModifierKeys.Shift || keyboardModifiers == ModifierKeys.Control;
        if (keyboardModifiers != ModifierKeys.None && !withPauses)
            return;

        e.Handled = true;
        // An auto-repeated Enter is marked handled but starts nothing, so holding the key down
        // does not launch the queue again and again.
        if (e.IsRepeat)
            return;

        // The quality comes from the selected tag of QualityBox, defaulting to "best".
        await RunQueueAsync(QueueOperation.Media, false, withPauses, SelectedTag(QualityBox, "best"));
    }

    private void OpenExtensionFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(ExtensionDir))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", ExtensionDir) { UseShellExecute = true });
        }
        else
        {
            MessageBox.Show(this, T("Папка расширения появится после установки.", "The extension folder appears after setup."),
                "AllaZo Media Downloader", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void UpdateToolsButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing during a run or before the tools object exists.
        if (_busy || _tools is null)
            return;

        SaveSettingsFromUi();
        var installerStarted = false;
        await RunBusyAsync(T("Проверяю обновления...", "Checking for updates..."), async token =>
        {
            AppUpdateInfo? update = null;
            try
            {
                // A failed check is only logged, and update stays null. The download components
                // are still refreshed further down.
                update = await FetchLatestAppUpdateAsync(token);
            }
            catch (Exception ex)
            {
                AppendLog(T("Не удалось проверить клиент и расширение: ", "Could not check the app and extension: ") + ex.Message);
            }

            var appOutdated = update is not null && IsVersionNewer(update.Version, CurrentAppVersion);
            // The extension counts as outdated only when the published version is not older than
            // the running app, so an older published release never triggers a reinstall. For
            // example, published 2.1 with running 2.1 and an installed extension at 2.0 asks to
            // reinstall.
            var extensionOutdated = update is not null && CompareVersions(update.Version, CurrentAppVersion) >= 0 && !IsInstalledExtensionCurrent(update.ExtensionVersion);
            if (update is not null && (appOutdated || extensionOutdated))
            {
                var question = appOutdated
                    ? T("Доступна версия " + update.Version + ". Будут обновлены приложение и расширение.\n\nПродолжить?", "Version " + update.Version + " is available. The app and extension will be updated.\n\nContinue?")
                    : T("Расширение требует обновления. Переустановить приложение и расширение?", "The extension needs an update. Reinstall the app and extension?");
                var answer = MessageBox.Show(this, question, "AllaZo Media Downloader", MessageBoxButton.YesNo, MessageBoxImage.Information);
                // Declining, or a call that reports the installer did not start, falls through to
                // refreshing the download components instead.
                if (answer == MessageBoxResult.Yes && await DownloadAndStartInstallerAsync(update, token))
                {
                    installerStarted = true;
                    return;
                }
            }

            SetFooter(T("Обновляю загрузчики...", "Updating download components..."));
            await _tools.EnsureYtDlpAsync(true, token);
            AppendLog(update is null
                ? T("Загрузчики обновлены. Проверить клиент и расширение не удалось.", "Download components updated. The app and extension could not be checked.")
                : T("Приложение, расширение и загрузчики обновлены.", "The app, extension, and download components are up to date."));
        });

        // Shutdown happens after the busy wrapper has finished, and only when the installer
        // process was actually started.
        if (installerStarted)
            Application.Current.Shutdown();
    }

    private async Task CheckForAppUpdateOnStartupAsync()
    {
        try
        {
            // Waits briefly after startup, then bounds the check by a 6-second token. The download
            // that follows uses no token, so it is not cut off by that limit.
            await Task.Delay(900);
            using var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var update = await FetchLatestAppUpdateAsync(tokenSource.Token);
            if (update is null || !IsVersionNewer(update.Version, CurrentAppVersion))
                return;

            var question = T(
                $"Доступна новая версия {update.Version}. Сейчас установлена {CurrentAppVersion}.\n\nСкачать обновление?",
                $"Version {update.Version} is available. Installed version is {CurrentAppVersion}.\n\nDownload update?");
            var answer = MessageBox.Show(this, question, "AllaZo Media Downloader", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes)
                return;

            if (await DownloadAndStartInstallerAsync(update, CancellationToken.None))
                Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppendLog(T("Не удалось проверить обновление: ", "Could not check for updates: ") + ex.Message);
        }
    }

    private static async Task<AppUpdateInfo?> FetchLatestAppUpdateAsync(CancellationToken token)
    {
        // Redirects are followed, and the request is limited to 6 seconds.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromSeconds(6)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalsaTia/" + CurrentAppVersion);
        AppUpdateInfo? update = null;
        try
        {
            // Only network and JSON errors from the manifest are swallowed and lead to the page
            // fallback. Any other exception, such as a cancelled token, reaches the caller.
            update = await TryReadUpdateManifestAsync(client, token);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
        }

        // The page is scraped whenever the manifest gives no usable result, including a
        // non-success status or a manifest without a version.
        return update ?? await TryReadUpdatePageAsync(client, token);
    }

    private static async Task<AppUpdateInfo?> TryReadUpdateManifestAsync(HttpClient client, CancellationToken token)
    {
        using var response = await client.GetAsync(UpdateManifestUrl, token);
        if (!response.IsSuccessStatusCode)
            return null;

        var manifest = JsonSerializer.Deserialize<AppUpdateManifest>(await response.Content.ReadAsStringAsync(token), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        // A manifest whose version has no dotted number is rejected, for example "5" or "latest".
        var version = NormalizeVersion(manifest?.Version);
        if (string.IsNullOrWhiteSpace(version))
            return null;

        // The download address is the first non-blank of DownloadUrl, Url and PageUrl, falling
        // back to the update page itself. A relative address is resolved against the update page.
        var url = FirstNotBlank(manifest?.DownloadUrl, manifest?.Url, manifest?.PageUrl, UpdatePageUrl);
        // When the manifest names no extension version, the app version is used for it as well.
        var extensionVersion = NormalizeVersion(manifest?.ExtensionVersion) ?? version;
        // A malformed checksum becomes null, which later means no hash check is done.
        return new AppUpdateInfo(version, AbsoluteUpdateUrl(url), NormalizeSha256(manifest?.Sha256), extensionVersion);
    }

    private static async Task<AppUpdateInfo?> TryReadUpdatePageAsync(HttpClient client, CancellationToken token)
    {
        using var response = await client.GetAsync(UpdatePageUrl, token);
        if (!response.IsSuccessStatusCode)
            return null;

        var html = await response.Content.ReadAsStringAsync(token);
        var match = SetupDownloadRegex.Match(html);
        if (match.Success)
        {
            var version = NormalizeVersion(match.Groups["version"].Value);
            if (!string.IsNullOrWhiteSpace(version))
            {
                // HTML entities in the captured link are decoded, so "&amp;" becomes "&" before
                // the address is parsed.
                var url = WebUtility.HtmlDecode(match.Groups["url"].Value);
                return new AppUpdateInfo(version, AbsoluteUpdateUrl(url), null, version);
            }
        }

        var fallbackVersion = NormalizeVersion(SetupVersionRegex.Match(html).Groups["version"].Value);
        // This fallback knows only a version, so its address is the update page. That page is not
        // an .exe, so DownloadAndStartInstallerAsync opens it in the browser instead of
        // installing.
        return string.IsNullOrWhiteSpace(fallbackVersion) ? null : new AppUpdateInfo(fallbackVersion, UpdatePageUrl, null, fallbackVersion);
    }

    private async Task<bool> DownloadAndStartInstallerAsync(AppUpdateInfo update, CancellationToken token)
    {
        // The installer runs only from an absolute https address on the one expected host whose
        // path ends in ".exe"; any other web address opens in the default browser instead, and
        // anything that is not an http or https address opens the update page; both report false
        // so no shutdown follows.
        if (!Uri.TryCreate(update.Url, UriKind.Absolute, out var downloadUri) ||
            !downloadUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !downloadUri.Host.Equals("downloads.example", StringComparison.OrdinalIgnoreCase) ||
            !downloadUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo(downloadUri?.Scheme is "http" or "https" ? update.Url : UpdatePageUrl) { UseShellExecute = true });
            return false;
        }

        var updateDir = Path.Combine(Path.GetTempPath(), "DalsaTia", "updates");
        Directory.CreateDirectory(updateDir);

        var fileName = Path.GetFileName(downloadUri.LocalPath);
        // Falls back to a name built from the version when the address path has no file name.
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "DalsaTia_Setup_v" + update.Version + ".exe";
        var installerPath = Path.Combine(updateDir, fileName);
        var partialPath = installerPath + ".download";
        // The download goes to a ".download" side file and is renamed only after validation, so a
        // partial or rejected file never sits at the installer path.
        TryDeleteFile(partialPath);

        SetFooter(T("Скачиваю обновление...", "Downloading update..."));
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DalsaTia/" + CurrentAppVersion);
            using var response = await client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length leaves totalBytes at zero, and then no percentage is shown.
            // For example, 5,000,000 of 20,000,000 bytes shows 25%, computed in long arithmetic.
            var totalBytes = response.Content.Headers.ContentLength ?? 0L;
            using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                var buffer = new byte[128 * 1024];
                var downloaded = 0L;
                while (true)
                {
                    var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                    if (read <= 0)
                        break;
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    downloaded += read;
                    if (totalBytes > 0)
                        SetFooter(T($"Скачиваю обновление: {downloaded * 100 / totalBytes}%", $"Downloading update: {downloaded * 100 / totalBytes}%"));
                }
            }

            ValidateDownloadedInstaller(partialPath, update);
            // The rename replaces any installer already at that path from an earlier run.
            File.Move(partialPath, installerPath, true);
            AppendLog(T("Обновление " + update.Version + " загружено. Запускаю установку приложения и расширения.", "Update " + update.Version + " downloaded. Starting app and extension setup."));
            var startInfo = new ProcessStartInfo(installerPath)
            {
                UseShellExecute = true
            };
            startInfo.ArgumentList.Add("--silent");
            startInfo.ArgumentList.Add("--dir");
            // The trailing separator is trimmed so the quoted argument does not end in a backslash
            // that would escape its closing quote on the command line.
            startInfo.ArgumentList.Add(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            startInfo.ArgumentList.Add("--launch");
            Process.Start(startInfo);
            return true;
        }
        finally
        {
            // After a successful rename, the side file no longer exists. On failure or cancel, the
            // partial file is removed, and the exception still reaches the caller.
            TryDeleteFile(partialPath);
        }
    }

    private void ValidateDownloadedInstaller(string path, AppUpdateInfo update)
    {
        var info = new FileInfo(path);
        // Checks run from cheapest to most specific: at least 1,000,000 bytes, then the "MZ"
        // header that Windows executables start with.
        if (!info.Exists || info.Length < 1_000_000)
            throw new InvalidDataException(T("Установщик обновления загружен не полностью.", "Downloaded setup file is incomplete."));

        using (var file = File.OpenRead(path))
        {
            if (file.ReadByte() != 'M' || file.ReadByte() != 'Z')
                throw new InvalidDataException(T("Загруженный установщик повреждён.", "Downloaded setup file is invalid."));
        }

        // The hash is checked only when the update supplied a valid 64-digit checksum, and hex
        // case is ignored in the comparison.
        if (!string.IsNullOrWhiteSpace(update.Sha256))
        {
            using var sha256 = SHA256.Create();
            using var file = File.OpenRead(path);
            var actual = Convert.ToHexString(sha256.ComputeHash(file));
            if (!actual.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(T("Контрольная сумма обновления не совпадает.", "Downloaded setup checksum does not match."));
        }

        var fileVersion = NormalizeVersion(FileVersionInfo.GetVersionInfo(path).FileVersion);
        if (string.IsNullOrWhiteSpace(fileVersion) || CompareVersions(fileVersion, update.Version) != 0)
            throw new InvalidDataException(T("Версия установщика не совпадает с данными обновления.", "Downloaded setup version does not match the update manifest."));
    }

    private static bool IsInstalledExtensionCurrent(string expectedVersion)
    {
        try
        {
            var manifestPath = Path.Combine(ExtensionDir, "manifest.json");
            // The installed extension counts as current only if its manifest and all three scripts
            // exist and its version is at least the expected one.
            if (!File.Exists(manifestPath) ||
                !File.Exists(Path.Combine(ExtensionDir, "background.js")) ||
                !File.Exists(Path.Combine(ExtensionDir, "content.js")) ||
                !File.Exists(Path.Combine(ExtensionDir, "popup.js")))
                return false;

            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
            if (!document.RootElement.TryGetProperty("version", out var versionElement))
                return false;
            var installedVersion = NormalizeVersion(versionElement.GetString());
            return !string.IsNullOrWhiteSpace(installedVersion) && CompareVersions(installedVersion, expectedVersion) >= 0;
        }
        catch
        {
            // Any read or parse error is treated as "not current", which leads to offering a
            // reinstall.
            return false;
        }
    }

    private static string? NormalizeSha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Every non-hex character is stripped, so spaced or colon-separated digests still work.
        // The result is upper-cased to match Convert.ToHexString.
        var normalized = Regex.Replace(value, "[^A-Fa-f0-9]", "").ToUpperInvariant();
        return normalized.Length == 64 ? normalized : null;
    }

    private static string? NormalizeVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;

        // Extracts the first dotted number with two to four parts, so "v1.4.2-beta" gives "1.4.2".
        // A bare "7" has no dot and gives null.
        var match = Regex.Match(version.Trim(), @"\d+(?:\.\d+){1,3}");
        return match.Success ? match.Value : null;
    }

    private static bool IsVersionNewer(string latest, string current)
    {
        return CompareVersions(latest, current) > 0;
    }

    private static int CompareVersions(string? left, string? right)
    {
        var leftParts = (NormalizeVersion(left)?.Split('.') ?? Array.Empty<string>()).Select(ParseVersionPart).ToArray();
        var rightParts = (NormalizeVersion(right)?.Split('.') ?? Array.Empty<string>()).Select(ParseVersionPart).ToArray();
        var count = Math.Max(leftParts.Length, rightParts.Length);
        for (var i = 0; i < count; i++)
        {
            var leftValue = i < leftParts.Length ? leftParts[i] : 0;
            var rightValue = i < rightParts.Length ? rightParts[i] : 0;
            if (leftValue != rightValue)
                return leftValue.CompareTo(rightValue);
        }
        return 0;
    }

    private static int ParseVersionPart(string value)
    {
        // Parts that overflow an int parse as zero.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
    }

    private static string FirstNotBlank(params string?[] values)
    {
        // If every value is blank, the update page is returned, so the result is never null.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? UpdatePageUrl;
    }

    private static string AbsoluteUpdateUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute))
            return absolute.ToString();
        // A relative address such as "files/setup.exe" is combined with the update page address.
        // Anything that cannot be combined falls back to the page itself.
        return Uri.TryCreate(new Uri(UpdatePageUrl), url, out var combined) ? combined.ToString() : UpdatePageUrl;
    }
}
