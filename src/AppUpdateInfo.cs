namespace DalsaTia;

public sealed record AppUpdateInfo(string Version, string Url, string? Sha256, string ExtensionVersion);

/// <summary>The JSON manifest published beside the update page; every field may be missing.</summary>
public sealed class AppUpdateManifest
{
    public string? Version { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Url { get; set; }
    public string? PageUrl { get; set; }
    public string? Sha256 { get; set; }
    public string? ExtensionVersion { get; set; }
}
