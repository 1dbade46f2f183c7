/*
 * Collects a start and end time for a partial download. When the window loads, the source provider
 * is awaited for the duration, which is shown and copied into an empty End box, and then the frame
 * at the start time is fetched. Leaving the Start box reformats its text and fetches a new frame,
 * while leaving the End box only reformats. OK accepts the dialog only when both boxes parse and
 * the end is later than the start. Closing the window cancels the shared token, so pending source
 * and frame requests stop.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace DalsaTia;

/// <summary>
/// Asks the start and end of a part download, in any form MediaTime reads, and shows the source's
/// duration and the frame at the start time.
/// </summary>
public partial class PartRangeDialog : Window
{
    private readonly MediaPreviewFrameProvider _frameProvider;
    private readonly Func<string, string, string> _localize;
    /// <summary>
    /// Cancelled in the Closed handler; every provider call receives this token.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Incremented by each frame request that reaches the provider call and compared again after
    /// the await.
    /// </summary>
    private int _frameRequest;

    internal PartRangeDialog(string title, MediaPreviewSourceProvider sourceProvider, MediaPreviewFrameProvider frameProvider, Func<string, string, string> localize)
    {
        InitializeComponent();
        _frameProvider = frameProvider;
        _localize = localize;
        Title = L("Скачать часть", "Download part");
        SourceTitleText.Text = title;
        DurationText.Text = L("Длительность: читаю...", "Duration: reading...");
        StartLabel.Text = L("Начало", "Start");
        EndLabel.Text = L("Конец", "End");
        OkButton.Content = L("Скачать", "Download");
        CancelDialogButton.Content = L("Отмена", "Cancel");
        // The load starts from Loaded rather than in the constructor, so it begins once the window
        // is shown.
        Loaded += async (_, _) => await LoadSourceAsync(sourceProvider);
        Closed += (_, _) => _closing.Cancel();
    }

    public TimeSpan Start { get; private set; }

    public TimeSpan End { get; private set; }

    private async Task LoadSourceAsync(MediaPreviewSourceProvider sourceProvider)
    {
        try
        {
            // Cancellation caused by closing the window is swallowed below. Any other failure
            // marks the duration unknown and shows the exception text.
            var source = await sourceProvider(_closing.Token);
            DurationText.Text = L("Длительность: ", "Duration: ") + MediaTime.Format(source.Duration);
            // The End box is filled only when nothing has been typed there and the duration is
            // positive, so a zero duration leaves it blank.
            if (string.IsNullOrWhiteSpace(EndBox.Text) && source.Duration > TimeSpan.Zero)
                EndBox.Text = MediaTime.Format(source.Duration);
            await ShowFrameAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DurationText.Text = L("Длительность неизвестна", "Duration unknown");
            MessageText.Text = ex.Message;
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, so every exception must be caught here;
    /// one that escaped would be raised on the dispatcher.
    /// </summary>
    private async void StartBox_LostFocus(object sender, RoutedEventArgs e)
    {
        NormalizeBox(StartBox);
        try
        {
            await ShowFrameAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageText.Text = ex.Message;
        }
    }

    private void EndBox_LostFocus(object sender, RoutedEventArgs e) => NormalizeBox(EndBox);

    /// <summary>
    /// An empty result leaves the typed text untouched, so an unreadable entry stays visible for OK
    /// to reject.
    /// </summary>
    private static void NormalizeBox(System.Windows.Controls.TextBox box)
    {
        var normalized = MediaTime.Normalize(box.Text);
        if (normalized.Length > 0)
            box.Text = normalized;
    }

    /// <summary>Only the newest request's frame is shown, so a slow older one cannot replace it.</summary>
    private async Task ShowFrameAsync()
    {
        // An unparseable start returns before the counter changes, so a request already in flight
        // can still display its frame.
        if (!MediaTime.TryParse(StartBox.Text, out var start))
            return;
        var request = ++_frameRequest;
        var path = await _frameProvider(start, _closing.Token);
        if (request != _frameRequest)
            return;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image during EndInit, so the bitmap does not depend on the file
        // afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        FrameImage.Source = bitmap;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Example: Start "1:30" and End "1:00" both parse but fail the next check, so the message
        // is shown and the dialog stays open; equal times are rejected too.
        if (!MediaTime.TryParse(StartBox.Text, out var start) || !MediaTime.TryParse(EndBox.Text, out var end))
        {
            MessageText.Text = L("Введите начало и конец, например 1:30, 90 или 90s.", "Enter a start and an end, e.g. 1:30, 90 or 90s.");
            return;
        }
        if (end <= start)
        {
            MessageText.Text = L("Конец должен быть позже начала.", "The end must be after the start.");
            return;
        }

        Start = start;
        End = end;
        // Setting DialogResult closes a dialog opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    /// <summary>
    /// Both texts go to the supplied delegate, which picks the one to show.
    /// </summary>
    private string L(string ru, string en) => _localize(ru, en);
}
