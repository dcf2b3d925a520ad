namespace SchoolBell.Windows.Models;

public class ToneManifest
{
    public List<Tone> Items { get; set; } = new();
}

/// <summary>
/// Etag is optional and may be null in the result.
/// </summary>
public record ToneDownloadResult(ToneDownloadStatus Status, string? Etag);

public class Tone
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? Etag { get; set; }
}

public class TonesUpdatedEventArgs : EventArgs
{
    public TonesUpdatedEventArgs(int toneCount)
    {
        ToneCount = toneCount;
    }

    /// <summary>
    /// How many tones the manifest listed, and so how many are cached after the sync.
    /// </summary>
    public int ToneCount { get; }
}
