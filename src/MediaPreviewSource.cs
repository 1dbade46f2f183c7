namespace DalsaTia;

/// <summary>
/// What yt-dlp resolves for a part download: one direct media URL with both video and audio, the
/// source's duration, and the HTTP headers a request for that URL needs.
/// </summary>
internal sealed record MediaPreviewSource(string Url, TimeSpan Duration, IReadOnlyDictionary<string, string> Headers);
