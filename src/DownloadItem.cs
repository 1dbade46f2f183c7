/*
 * Defines the state model for one download queue row and for the live work a run does on it.
 * DownloadItem holds the row's fixed link and job options, plus display fields that raise
 * PropertyChanged, so a bound view can update when a value changes. Its display setters all go
 * through one shared Set helper. ItemExecutionState is kept apart from the row and holds what a
 * running job needs: a cancellation source, pause fields, the active process and a Sync object
 * that guards them. UiRunState and QueueOperation name the run states and the three kinds of work
 * a row can do.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DalsaTia;

public enum UiRunState
{
    Ready,
    Running,
    Paused,
    Done,
    Cancelled,
    Error
}

public enum QueueOperation
{
    Media,
    Thumbnails,
    Subtitles
}

/// <summary>
/// One queue row. Pending marks a row that a run is to take; Ran marks a row that a run already
/// took, so pressing Download again gives its link a new row.
/// </summary>
public sealed class DownloadItem : INotifyPropertyChanged
{
    private string _title = "";
    private string _type = "";
    private string _status = "";
    private string _detail = "";
    private string _speedText = "";
    private string _remainingText = "";
    private double _progress;
    private bool _isPaused;
    private bool _canPause;
    /// <summary>
    /// A new row starts with CanCancel true, while every other Can flag starts false, so a row can
    /// be cancelled before anything else sets its state.
    /// </summary>
    private bool _canCancel = true;
    private bool _canRetry;
    private string _pauseToolTip = "";
    private string _retryToolTip = "";
    private string _cancelToolTip = "";
    private string _openFolderToolTip = "";

    public DownloadItem(string url)
    {
        Url = url;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Url { get; }
    public QueueOperation Operation { get; set; }
    public bool IsPart { get; set; }
    public bool WithPauses { get; set; }
    public string Quality { get; set; } = "best";
    public bool Pending { get; set; }
    public bool Ran { get; set; }
    public bool TitleRead { get; set; }
    public string OutputPath { get; set; } = "";
    public double SmoothedBytesPerSecond { get; set; }

    /// <summary>Headers the browser extension sent with the job: Cookie, Referer, User-Agent.</summary>
    public Dictionary<string, string> RequestHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The direct source resolved for a part download, with the headers it needs.</summary>
    internal MediaPreviewSource? Source { get; set; }

    /// <summary>
    /// DisplayName is computed and has no setter that could notify, so the Title setter raises
    /// DisplayName itself, and only when Set reports that Title really changed.
    /// </summary>
    public string Title { get => _title; set { if (Set(ref _title, value)) OnPropertyChanged(nameof(DisplayName)); } }
    /// <summary>
    /// A null, empty or whitespace Title falls back to the link, so a title of "   " shows the Url
    /// instead.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Title) ? Url : Title;
    public string Type { get => _type; set => Set(ref _type, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string Detail { get => _detail; set => Set(ref _detail, value); }
    public string SpeedText { get => _speedText; set => Set(ref _speedText, value); }
    public string RemainingText { get => _remainingText; set => Set(ref _remainingText, value); }
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public bool IsPaused { get => _isPaused; set => Set(ref _isPaused, value); }
    public bool CanPause { get => _canPause; set => Set(ref _canPause, value); }
    public bool CanCancel { get => _canCancel; set => Set(ref _canCancel, value); }
    public bool CanRetry { get => _canRetry; set => Set(ref _canRetry, value); }
    public string PauseToolTip { get => _pauseToolTip; set => Set(ref _pauseToolTip, value); }
    public string RetryToolTip { get => _retryToolTip; set => Set(ref _retryToolTip, value); }
    public string CancelToolTip { get => _cancelToolTip; set => Set(ref _cancelToolTip, value); }
    public string OpenFolderToolTip { get => _openFolderToolTip; set => Set(ref _openFolderToolTip, value); }

    /// <summary>
    /// Set returns false and raises nothing when the default equality comparer finds the values
    /// equal, so repeating a value never notifies twice. CallerMemberName fills in the calling
    /// property's name, so no property passes a string.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// With no subscribers the null-conditional call does nothing.
    /// </summary>
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// The live state of one row while a run executes it; Sync guards Paused, StatusBeforePause,
/// PauseGate and ActiveProcess.
/// </summary>
internal sealed class ItemExecutionState
{
    public ItemExecutionState(CancellationTokenSource cancellation)
    {
        Cancellation = cancellation;
    }

    public object Sync { get; } = new();
    public bool Paused { get; set; }
    public string StatusBeforePause { get; set; } = "";
    public TaskCompletionSource<bool> PauseGate { get; set; } = MainWindow.CompletedPauseGate();
    public Process? ActiveProcess { get; set; }
    /// <summary>
    /// Cancellation is the only member fixed at construction; the caller supplies the source, and
    /// the other members stay settable during the run.
    /// </summary>
    public CancellationTokenSource Cancellation { get; }
}
