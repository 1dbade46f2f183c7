/*
 * Builds the window's text in the current language and handles pause, resume and process control
 * for downloads. ApplyUiLanguage rewrites labels, menus, combo items, grid headers and queue rows,
 * and the status pill and footer come from the stored run state. Pausing works on two levels, a
 * whole-run flag guarded by _pauseLock and a per-item flag kept in each ItemExecutionState. Each
 * level holds a TaskCompletionSource gate that WaitIfPausedAsync awaits. Registered external
 * processes are frozen by suspending every process in their tree through native calls, and they
 * are thawed in reverse order unless their own item is still paused.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace DalsaTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds every piece of visible text from the T pairs so it can be called again after
        /// the language changes. Queue rows are relocalized first, and the run state and footer are
        /// reapplied last.
        /// </summary>
        private void ApplyUiLanguage()
        {
            // Rows hold status strings in whichever language was active when they were set, so
            // they must be translated before anything reads them.
            RelocalizeQueueItems();

            UiLanguageLabel.Text = "UI";
            QualityLabel.Text = T("Качество", "Quality");
            FormatLabel.Text = T("Формат", "Format");
            CookiesLabel.Text = "Cookies";
            UpdateToolsButton.Content = T("Обновить", "Update");
            DownloadVideoButton.Content = T("Скачать", "Download");
            DownloadPartButton.Content = T("Скачать часть", "Download part");
            DownloadThumbnailsButton.Content = T("Обложки", "Covers");
            DownloadSubtitlesButton.Content = T("Субтитры", "Subtitles");
            CancelButton.Content = T("Стоп", "Stop");
            UpdatePauseResumeButton();
            ClearButton.Content = T("Сбросить", "Reset");
            FolderLabel.Text = T("Папка", "Folder");
            BrowseButton.Content = T("Выбрать...", "Browse...");
            OpenFolderButton.Content = T("Открыть", "Open");
            SrtLabel.Text = "SRT";
            LinksTitle.Text = T("Ссылки", "Links");
            LinksMeta.Text = T("Видео с поддерживаемых сайтов; YouTube-плейлисты", "Videos from supported sites; YouTube playlists");
            UrlPlaceholder.Text = T("Вставьте ссылки списком: по одной в строке или пачкой из буфера обмена", "Paste links one per line, or drop a whole batch from clipboard");
            OpenDownloadedFileMenuItem.Header = T("Открыть", "Open");
            OpenDownloadedFileAsMenuItem.Header = T("Открыть как", "Open with");
            ShowDownloadedFileMenuItem.Header = T("Открыть папку расположения", "Show in folder");
            ExtensionTitle.Text = T("Расширение", "Extension");
            ExtensionText.Text = T("Путь нужен для ручной загрузки расширения в Chrome/Edge. Установщик копирует его в буфер обмена.", "Use this path to load the extension manually in Chrome/Edge. Setup copies it to clipboard.");
            CopyExtensionPathButton.Content = T("Копировать путь", "Copy path");
            // Passes the panel's current visibility back in, which refreshes its text without
            // showing or hiding it.
            SetExtensionPanelVisible(ExtensionPanel.Visibility == Visibility.Visible, false);
            LogTitle.Text = T("Журнал", "Log");
            VersionText.Text = "v1.6.32";

            // Each call pairs the key of a combo item with its display text. The keys stay the
            // same in both languages.
            SetComboText(QualityBox, "best", T("Лучшее авто", "Best auto"));
            SetComboText(QualityBox, "2160", T("До 2160p авто", "Up to 2160p auto"));
            SetComboText(QualityBox, "1440", T("До 1440p авто", "Up to 1440p auto"));
            SetComboText(QualityBox, "1080", T("До 1080p MP4", "Up to 1080p MP4"));
            SetComboText(QualityBox, "720", T("До 720p MP4", "Up to 720p MP4"));
            SetComboText(QualityBox, "audio", T("Только MP3", "MP3 only"));
            QualityBestMenuItem.Header = T("Лучшее авто", "Best auto");
            Quality2160MenuItem.Header = T("До 2160p", "Up to 2160p");
            Quality1440MenuItem.Header = T("До 1440p", "Up to 1440p");
            Quality1080MenuItem.Header = T("До 1080p", "Up to 1080p");
            Quality720MenuItem.Header = T("До 720p", "Up to 720p");
            QualityAudioMenuItem.Header = T("Только MP3", "MP3 only");
            // Refreshes the checked state and captions of the quality menu after its headers
            // change.
            UpdateDownloadQualityMenu();
            SubtitleRuMenuItem.Header = T("Русский (RU)", "Russian (RU)");
            SubtitleEnMenuItem.Header = "English (EN)";
            SubtitleAllMenuItem.Header = T("Все языки", "All languages");
            SubtitleManualFirstMenuItem.Header = T("Ручные, иначе авто", "Manual, then auto");
            SubtitleManualMenuItem.Header = T("Только ручные", "Manual only");
            SubtitleAutoMenuItem.Header = T("Только авто", "Auto only");
            UpdateSubtitleSettingsMenu();
            SetComboText(FormatModeBox, "auto", T("Авто", "Auto"));
            SetComboText(FormatModeBox, "mp4_compatible", T("MP4 H.264", "MP4 H.264"));
            SetComboText(FormatModeBox, "mp4_remux", T("Remux MP4", "Remux MP4"));
            SetComboText(FormatModeBox, "h264_encode", T("Кодировать H.264", "Encode H.264"));
            SetComboText(BrowserBox, "auto", "Auto");
            SetComboText(SubLanguageBox, "all", T("Все", "All"));
            SetComboText(SubModeBox, "manual_first", T("Ручные, иначе авто", "Manual, then auto"));
            SetComboText(SubModeBox, "manual", T("Только ручные", "Manual only"));
            SetComboText(SubModeBox, "auto", T("Только авто", "Auto only"));

            // Only columns 1 to 6 get headers, so the grid is checked for at least seven columns
            // first. Column 0 is left as it is.
            if (QueueGrid.Columns.Count >= 7)
            {
                QueueGrid.Columns[1].Header = T("Тип", "Type");
                QueueGrid.Columns[2].Header = T("Название / ссылка", "Title / URL");
                QueueGrid.Columns[3].Header = T("Статус", "Status");
                QueueGrid.Columns[4].Header = T("Скорость", "Speed");
                QueueGrid.Columns[5].Header = T("Осталось", "Remaining");
                QueueGrid.Columns[6].Header = T("Прогресс", "Progress");
            }

            // Reapplying the stored state redraws the status pill in the new language without
            // changing the state.
            SetUiRunState(_uiRunState);
            // While a run is busy the footer shows live progress text, so it is only replaced when
            // idle.
            if (!_busy)
            {
                SetFooter(_uiRunState switch
                {
                    UiRunState.Done => T("Готово", "Done"),
                    UiRunState.Cancelled => T("Отменено", "Cancelled"),
                    UiRunState.Error => T("Ошибка", "Error"),
                    _ => T("Готово", "Ready")
                });
            }
            UpdateCountText();
        }

        /// <summary>
        /// Translates each queue row in place. Status strings are matched against both their
        /// Russian and English forms, so the mapping works whichever language they were written in.
        /// </summary>
        private void RelocalizeQueueItems()
        {
            foreach (var item in _items)
            {
                item.Type = LocalizedItemType(item);
                // An empty status counts as queued. A status that matches none of the listed
                // forms, for example one with extra detail, is kept unchanged.
                item.Status = item.Status switch
                {
                    "В работе" or "Working" => T("В работе", "Working"),
                    "Skipped" or "Пропущено" => T("Пропущено", "Skipped"),
                    "Через браузер" or "Use browser" => T("Через браузер", "Use browser"),
                    "Unknown" or "Неизвестно" => T("Неизвестно", "Unknown"),
                    "Отменено" or "Cancelled" => T("Отменено", "Cancelled"),
                    "Ошибка" or "Error" => T("Ошибка", "Error"),
                    "Reading" or "Читаю" => T("Читаю", "Reading"),
                    "Retrying" or "Повтор" => T("Повтор", "Retrying"),
                    "Готово" or "Done" => T("Готово", "Done"),
                    "Not found" or "Не найдено" => T("Не найдено", "Not found"),
                    "Кодирую H.264" or "Encoding H.264" => T("Кодирую H.264", "Encoding H.264"),
                    "Пересобираю MP4" or "Remuxing MP4" => T("Пересобираю MP4", "Remuxing MP4"),
                    "Скачивается" or "Downloading" => T("Скачивается", "Downloading"),
                    "Merging" or "Сборка файла" => T("Сборка файла", "Merging"),
                    "Копирую" or "Copying" => T("Копирую", "Copying"),
                    "Экспорт" or "Exporting" => T("Экспорт", "Exporting"),
                    "Повтор без cookies" or "Retry without cookies" => T("Повтор без cookies", "Retry without cookies"),
                    "Paused" or "Пауза" => T("Пауза", "Paused"),
                    "В очереди" or "Queued" or "" => T("В очереди", "Queued"),
                    _ => item.Status
                };
                // Speed text is rebuilt only when a smoothed rate exists. At zero the row keeps
                // its existing speed text.
                if (item.SmoothedBytesPerSecond > 0)
                {
                    item.SpeedText = HumanBytes((long)Math.Round(item.SmoothedBytesPerSecond)) + T("/с", "/s");
                }
                item.PauseToolTip = item.IsPaused ? T("Продолжить эту задачу", "Resume this item") : T("Приостановить эту задачу", "Pause this item");
                item.RetryToolTip = T("Повторить эту задачу", "Retry this item");
                item.CancelToolTip = T("Удалить из очереди", "Remove from queue");
                item.OpenFolderToolTip = T("Открыть папку задачи", "Open item folder");
            }
        }

        /// <summary>
        /// Looks up the execution state of an item under _itemExecutionLock. It returns null when
        /// the item has no entry, for example one that is not currently running.
        /// </summary>
        private ItemExecutionState? ItemState(DownloadItem item)
        {
            lock (_itemExecutionLock)
            {
                return _itemExecutions.TryGetValue(item, out var state) ? state : null;
            }
        }

        /// <summary>
        /// Reads the per-item flag under the item's own Sync lock, the same lock PauseItem and
        /// ResumeItem write under.
        /// </summary>
        private static bool ItemIsPaused(ItemExecutionState state)
        {
            lock (state.Sync)
            {
                return state.Paused;
            }
        }

        /// <summary>
        /// Sets the row's button flags and tooltips. Cancel is always available, while pause
        /// depends on whether the item is active.
        /// </summary>
        private void SetItemControlState(DownloadItem item, bool active, bool paused)
        {
            item.IsPaused = paused;
            item.CanPause = active;
            item.CanCancel = true;
            item.PauseToolTip = paused ? T("Продолжить эту задачу", "Resume this item") : T("Приостановить эту задачу", "Pause this item");
            item.RetryToolTip = T("Повторить эту задачу", "Retry this item");
            item.CancelToolTip = T("Удалить из очереди", "Remove from queue");
            item.OpenFolderToolTip = T("Открыть папку задачи", "Open item folder");
        }

        /// <summary>
        /// Pauses one item. A second pause or a pause after cancellation is ignored. The current
        /// status is saved so ResumeItem can restore it.
        /// </summary>
        private void PauseItem(DownloadItem item, ItemExecutionState state)
        {
            Process? process;
            lock (state.Sync)
            {
                if (state.Paused || state.Cancellation.IsCancellationRequested) return;
                state.Paused = true;
                state.StatusBeforePause = item.Status;
                // A fresh gate is created for each pause. RunContinuationsAsynchronously keeps
                // waiters from running inline on the thread that later completes it.
                state.PauseGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The process is captured under the lock but suspended outside it, so the lock is
                // never held during native calls.
                process = state.ActiveProcess;
            }
            if (process != null) TrySuspendProcess(process);
            item.Status = T("Пауза", "Paused");
            SetItemControlState(item, true, true);
        }

        /// <summary>
        /// Undoes PauseItem. It does nothing if the item is not paused, releases the waiters on the
        /// old gate and restores the saved status, or uses the working text when none was saved.
        /// </summary>
        private void ResumeItem(DownloadItem item, ItemExecutionState state)
        {
            TaskCompletionSource<bool>? gate;
            Process? process;
            string previousStatus;
            lock (state.Sync)
            {
                if (!state.Paused) return;
                state.Paused = false;
                gate = state.PauseGate;
                // The gate is only awaited while Paused is true, so the value stored here is not
                // read until the next PauseItem replaces it.
                state.PauseGate = CompletedPauseGate();
                process = state.ActiveProcess;
                previousStatus = state.StatusBeforePause;
                state.StatusBeforePause = "";
            }
            // While the whole run is paused the process stays suspended. The item's gate is still
            // released, and WaitIfPausedAsync then blocks on the run gate instead.
            if (!IsPaused() && process != null) TryResumeProcess(process);
            gate.TrySetResult(true);
            item.Status = string.IsNullOrWhiteSpace(previousStatus) ? T("В работе", "Working") : previousStatus;
            SetItemControlState(item, true, false);
        }

        /// <summary>
        /// Clears an item's pause and resumes its process without touching the row's text or the
        /// run-level pause. The process is resumed even if the item was not paused, and the gate is
        /// only released when the flag was set.
        /// </summary>
        private void ResumeItemProcess(ItemExecutionState state)
        {
            TaskCompletionSource<bool>? gate = null;
            Process? process;
            lock (state.Sync)
            {
                if (state.Paused)
                {
                    state.Paused = false;
                    gate = state.PauseGate;
                    state.PauseGate = CompletedPauseGate();
                }
                process = state.ActiveProcess;
            }
            if (process != null) TryResumeProcess(process);
            gate?.TrySetResult(true);
        }

        /// <summary>
        /// Awaits the run-level gate, then the item's gate, and repeats until neither is paused.
        /// The loop is needed because the run or the item can be paused again while the other wait
        /// is in progress.
        /// </summary>
        private async Task WaitIfPausedAsync(DownloadItem item, CancellationToken token)
        {
            await WaitIfPausedAsync(token);

            var state = ItemState(item);
            // When the item has no execution state, only the run-level wait applies and the loop
            // is skipped.
            while (state != null)
            {
                Task? waitTask = null;
                lock (state.Sync)
                {
                    if (state.Paused) waitTask = state.PauseGate.Task;
                }
                if (waitTask == null) return;
                // WaitAsync ends the wait with an OperationCanceledException when the token is
                // cancelled, even if the gate is never completed.
                await waitTask.WaitAsync(token);
                await WaitIfPausedAsync(token);
            }
        }

        private bool IsPaused()
        {
            lock (_pauseLock) return _paused;
        }

        /// <summary>
        /// Pauses the whole run. A repeat call returns before any side effects. The flag and gate
        /// are set first so any new process registered afterwards is suspended on arrival.
        /// </summary>
        private void PauseCurrentRun()
        {
            lock (_pauseLock)
            {
                if (_paused) return;
                _paused = true;
                _pauseGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            SuspendActiveProcessTree();
            UpdatePauseResumeButton();
            SetUiRunState(UiRunState.Paused);
            SetFooter(T("Пауза", "Paused"));
            AppendLog(T("Пауза.", "Paused."));
        }

        /// <summary>
        /// Clears the run pause and resumes processes before releasing the gate, so awaiting code
        /// continues only once its process tree is running again.
        /// </summary>
        private void ResumeCurrentRun()
        {
            TaskCompletionSource<bool>? gate = null;
            lock (_pauseLock)
            {
                if (!_paused) return;
                _paused = false;
                gate = _pauseGate;
                _pauseGate = CompletedPauseGate();
            }
            // ResumeActiveProcessTree skips processes whose item is paused on its own, so per-item
            // pauses survive a run-level resume.
            ResumeActiveProcessTree();
            gate.TrySetResult(true);
            UpdatePauseResumeButton();
            SetUiRunState(UiRunState.Running);
            SetFooter(T("Продолжаю...", "Resuming..."));
            AppendLog(T("Продолжаю.", "Resumed."));
        }

        /// <summary>
        /// Forces the run to the unpaused state. Unlike ResumeCurrentRun, it works even if the run
        /// was not paused, and it leaves the run state, footer and log alone.
        /// </summary>
        private void ResetPauseState()
        {
            TaskCompletionSource<bool>? gate;
            lock (_pauseLock)
            {
                // The old gate is released only if it was the pause gate, meaning awaiting code is
                // woken only when something could be waiting on it.
                gate = _paused ? _pauseGate : null;
                _paused = false;
                _pauseGate = CompletedPauseGate();
            }
            gate?.TrySetResult(true);
            ResumeActiveProcessTree();
            UpdatePauseResumeButton();
        }

        /// <summary>
        /// Returns at once when the run is not paused. Otherwise it awaits the current gate and
        /// checks again, because a new pause can replace the gate once it is released.
        /// </summary>
        private async Task WaitIfPausedAsync(CancellationToken token)
        {
            while (true)
            {
                Task waitTask;
                lock (_pauseLock)
                {
                    if (!_paused) return;
                    waitTask = _pauseGate.Task;
                }
                await waitTask.WaitAsync(token);
            }
        }

        /// <summary>
        /// Returns early when the button is null, for example before the window content exists. The
        /// caption follows the pause flag, and the button is enabled only while busy.
        /// </summary>
        private void UpdatePauseResumeButton()
        {
            if (PauseResumeButton == null) return;
            var paused = IsPaused();
            PauseResumeButton.Content = paused ? T("Продолжить", "Resume") : T("Пауза", "Pause");
            PauseResumeButton.IsEnabled = _busy;
        }

        /// <summary>
        /// The download buttons and the link box stay enabled in both states, while settings,
        /// folder choice, reset and tool updates are locked during a run.
        /// </summary>
        private void SetBusyControls(bool busy)
        {
            DownloadVideoButton.IsEnabled = true;
            DownloadPartButton.IsEnabled = true;
            DownloadQualityButton.IsEnabled = true;
            DownloadThumbnailsButton.IsEnabled = true;
            DownloadSubtitlesButton.IsEnabled = true;
            SubtitleSettingsButton.IsEnabled = true;
            UpdateToolsButton.IsEnabled = !busy;
            ClearButton.IsEnabled = !busy;
            CancelButton.IsEnabled = busy;
            PauseResumeButton.IsEnabled = busy;
            UpdatePauseResumeButton();
            QualityBox.IsEnabled = !busy;
            FormatModeBox.IsEnabled = !busy;
            BrowserBox.IsEnabled = !busy;
            SubLanguageBox.IsEnabled = !busy;
            SubModeBox.IsEnabled = !busy;
            OutputDirBox.IsEnabled = !busy;
            BrowseButton.IsEnabled = !busy;
            OpenFolderButton.IsEnabled = !busy;
            UrlBox.IsEnabled = true;
        }

        /// <summary>
        /// English wording uses a singular or plural form, and Russian wording takes its form from
        /// RussianLinkWord.
        /// </summary>
        private void UpdateCountText()
        {
            CountText.Text = English
                ? $"{_items.Count} {(_items.Count == 1 ? "link" : "links")}"
                : $"{_items.Count} {RussianLinkWord(_items.Count)}";
        }

        /// <summary>
        /// Picks the Russian noun form from the last two digits. For example, 1 and 21 give ссылка,
        /// 3 gives ссылки, and 11, 12, 112 and 25 give ссылок.
        /// </summary>
        private static string RussianLinkWord(int count)
        {
            var lastTwoDigits = Math.Abs(count) % 100;
            var lastDigit = lastTwoDigits % 10;
            // Counts ending in 11 to 19 always take the plural genitive, even when the last digit
            // is 1 to 4.
            if (lastTwoDigits > 10 && lastTwoDigits < 20) return "ссылок";
            if (lastDigit == 1) return "ссылка";
            if (lastDigit is >= 2 and <= 4) return "ссылки";
            return "ссылок";
        }

        /// <summary>
        /// The finished count plus the current item's fraction gives the overall percent. For
        /// example, done 1, total 3 and current 50 gives (1 + 0.5) × 100 / 3 = 50, which shows as
        /// "1/3 • 50%".
        /// </summary>
        private void UpdateOverallProgress(int done, int total, int currentProgress = 0)
        {
            // A zero or negative total would divide by zero, so it resets the bar to an empty
            // state.
            if (total <= 0)
            {
                OverallProgress.Value = 0;
                OverallProgressText.Text = "0/0 • 0%";
                return;
            }

            done = Math.Clamp(done, 0, total);
            currentProgress = Math.Clamp(currentProgress, 0, 100);
            var pct = Math.Clamp((done + (currentProgress / 100.0)) * 100.0 / total, 0, 100);
            OverallProgress.Value = pct;
            OverallProgressText.Text = $"{done}/{total} • {pct:0}%";
        }

        /// <summary>
        /// Turns the colour string into a brush through BrushConverter on each call. The
        /// null-forgiving operator assumes the string always converts.
        /// </summary>
        private void SetStatusPill(string text, string color)
        {
            StatusPillText.Text = text;
            StatusPill.Background = (Brush)new BrushConverter().ConvertFromString(color)!;
        }

        /// <summary>
        /// Stores the state before painting so ApplyUiLanguage can later redraw the same pill in
        /// another language.
        /// </summary>
        private void SetUiRunState(UiRunState state)
        {
            _uiRunState = state;
            switch (state)
            {
                case UiRunState.Running:
                    SetStatusPill(T("РАБОТАЕТ", "RUNNING"), "#4A1722");
                    break;
                case UiRunState.Done:
                    SetStatusPill(T("ГОТОВО", "DONE"), "#214D3B");
                    break;
                case UiRunState.Cancelled:
                    SetStatusPill(T("ОТМЕНЕНО", "CANCELLED"), "#5B2D30");
                    break;
                case UiRunState.Error:
                    SetStatusPill(T("ОШИБКА", "ERROR"), "#5B2D30");
                    break;
                case UiRunState.Paused:
                    SetStatusPill(T("ПАУЗА", "PAUSED"), "#40305C");
                    break;
                default:
                    SetStatusPill(T("ГОТОВ", "READY"), "#303744");
                    break;
            }
        }

        private void SetFooter(string text)
        {
            SetFooter(text, text);
        }

        /// <summary>
        /// The single-argument overload puts the same text in both the status and hint areas.
        /// </summary>
        private void SetFooter(string statusText, string hintText)
        {
            FooterStatus.Text = statusText;
            FooterHint.Text = hintText;
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread the append is queued with BeginInvoke,
        /// which does not wait, so lines from a worker can appear slightly later.
        /// </summary>
        private void AppendLog(string line)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => AppendLogOnUi(line));
                return;
            }

            AppendLogOnUi(line);
        }

        private void AppendLogOnUi(string line)
        {
            var text = LogBox.Text;
            // Once the log passes 80000 characters it keeps the newest 60000, which bounds its
            // size without trimming on every append.
            if (text.Length > 80000) text = text.Substring(text.Length - 60000);
            LogBox.Text = text + $"[{DateTime.Now:HH:mm:ss}] " + line + Environment.NewLine;
            LogBox.CaretIndex = LogBox.Text.Length;
            LogBox.ScrollToEnd();
        }

        private void RegisterActiveProcess(Process process)
        {
            RegisterActiveProcess(null, process);
        }

        /// <summary>
        /// Adds the process to the run-wide list and, when an item is given, records that item as
        /// its owner so run-level resume can respect item pauses.
        /// </summary>
        private void RegisterActiveProcess(DownloadItem? item, Process process)
        {
            lock (_activeProcessLock)
            {
                _activeProcesses.Add(process);
                if (item != null) _processOwners[process] = item;
            }
            var paused = false;
            var state = item == null ? null : ItemState(item);
            if (state != null)
            {
                lock (state.Sync)
                {
                    state.ActiveProcess = process;
                    paused = state.Paused;
                }
            }
            // A process that starts during a run or item pause is suspended right away, so it
            // cannot get ahead while paused.
            if (IsPaused() || paused) TrySuspendProcess(process);
        }

        private void ClearActiveProcess(Process process)
        {
            ClearActiveProcess(null, process);
        }

        /// <summary>
        /// Removes the process from the shared list. It clears the item's reference only if it
        /// still points to the same process ID, so a newer process registered for the item is kept.
        /// </summary>
        private void ClearActiveProcess(DownloadItem? item, Process process)
        {
            lock (_activeProcessLock)
            {
                _activeProcesses.Remove(process);
                _processOwners.Remove(process);
            }
            if (item == null) return;
            var state = ItemState(item);
            if (state == null) return;
            lock (state.Sync)
            {
                if (state.ActiveProcess?.Id == process.Id) state.ActiveProcess = null;
            }
        }

        /// <summary>
        /// Returns a snapshot copy so callers can iterate and make native calls without holding
        /// _activeProcessLock.
        /// </summary>
        private List<Process> ActiveProcesses()
        {
            lock (_activeProcessLock)
            {
                return _activeProcesses.ToList();
            }
        }

        private void SuspendActiveProcessTree()
        {
            foreach (var process in ActiveProcesses())
            {
                TrySuspendProcess(process);
            }
        }

        private void ResumeActiveProcessTree()
        {
            foreach (var process in ActiveProcesses())
            {
                // The owner is read under the lock for each process because the snapshot may be
                // stale by the time the loop reaches it.
                DownloadItem? owner;
                lock (_activeProcessLock)
                {
                    _processOwners.TryGetValue(process, out owner);
                }
                if (owner != null)
                {
                    var state = ItemState(owner);
                    if (state != null && ItemIsPaused(state)) continue;
                }
                TryResumeProcess(process);
            }
        }

        /// <summary>
        /// Suspends the process tree only if the root is still alive. Any failure is ignored
        /// because the process can exit during the call.
        /// </summary>
        private static void TrySuspendProcess(Process process)
        {
            try
            {
                if (!process.HasExited) SuspendProcessTree(process.Id);
            }
            catch
            {
                // The process may have exited between checks.
            }
        }

        private static void TryResumeProcess(Process process)
        {
            try
            {
                if (!process.HasExited) ResumeProcessTree(process.Id);
            }
            catch
            {
                // The process may have exited between checks.
            }
        }

        /// <summary>
        /// Kills the root together with all its descendants. Errors from an exit that already
        /// happened are ignored.
        /// </summary>
        private static void TryKill(Process process)
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch
            {
                // The process may have exited between checks.
            }
        }

        /// <summary>
        /// Suspends parents before children, in the order ProcessTreeIds returns them.
        /// </summary>
        private static void SuspendProcessTree(int rootProcessId)
        {
            foreach (var processId in ProcessTreeIds(rootProcessId))
            {
                SuspendProcessId(processId);
            }
        }

        /// <summary>
        /// Resumes in reverse, children before parents, so a parent does not start running while
        /// its children are still suspended.
        /// </summary>
        private static void ResumeProcessTree(int rootProcessId)
        {
            var ids = ProcessTreeIds(rootProcessId);
            ids.Reverse();
            foreach (var processId in ids)
            {
                ResumeProcessId(processId);
            }
        }

        /// <summary>
        /// Builds a map from each running process to its parent, then walks it breadth-first from
        /// the root. For example, root 10 with child 20, whose child is 30, gives [10, 20, 30].
        /// </summary>
        private static List<int> ProcessTreeIds(int rootProcessId)
        {
            var parents = new Dictionary<int, int>();
            foreach (var process in Process.GetProcesses())
            {
                // Processes that cannot be opened or have already exited are left out of the map,
                // so their subtrees are not found.
                try
                {
                    var processId = process.Id;
                    var parentId = TryGetParentProcessId(processId);
                    if (parentId != null)
                    {
                        parents[processId] = parentId.Value;
                    }
                }
                catch
                {
                    // Process may disappear while enumerating.
                }
                finally
                {
                    process.Dispose();
                }
            }

            var result = new List<int> { rootProcessId };
            for (var cursor = 0; cursor < result.Count; cursor++)
            {
                var parentId = result[cursor];
                foreach (var child in parents
                    .Where(pair => pair.Value == parentId)
                    .Select(pair => pair.Key)
                    .ToList())
                {
                    // The Contains check keeps each ID once and stops the walk from looping if the
                    // parent links form a cycle.
                    if (!result.Contains(child)) result.Add(child);
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the process with limited query rights and reads the basic information block,
        /// information class 0, whose InheritedFromUniqueProcessId field holds the parent ID. It
        /// returns null if the open or the query fails.
        /// </summary>
        private static int? TryGetParentProcessId(int processId)
        {
            var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (handle == IntPtr.Zero) return null;
            try
            {
                var info = new ProcessBasicInformation();
                var status = NtQueryInformationProcess(
                    handle,
                    0,
                    ref info,
                    Marshal.SizeOf<ProcessBasicInformation>(),
                    out _);
                if (status != 0) return null;
                var parent = info.InheritedFromUniqueProcessId.ToInt64();
                // Parent IDs of zero, or too large to fit in an int, are treated as having no
                // parent.
                return parent is > 0 and <= int.MaxValue ? (int)parent : null;
            }
            finally
            {
                // The handle is closed in the finally block, so it is released on every path after
                // a successful open.
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Suspends one process by ID. If the handle cannot be opened, for example because access
        /// is denied or the process has exited, it is skipped silently.
        /// </summary>
        private static void SuspendProcessId(int processId)
        {
            var handle = OpenProcess(ProcessSuspendResume, false, processId);
            if (handle == IntPtr.Zero) return;
            try
            {
                NtSuspendProcess(handle);
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Mirrors SuspendProcessId with NtResumeProcess. Both ask only for suspend and resume
        /// rights when opening the handle.
        /// </summary>
        private static void ResumeProcessId(int processId)
        {
            var handle = OpenProcess(ProcessSuspendResume, false, processId);
            if (handle == IntPtr.Zero) return;
            try
            {
                NtResumeProcess(handle);
            }
            finally
            {
                CloseHandle(handle);
            }
        }
    }
}
