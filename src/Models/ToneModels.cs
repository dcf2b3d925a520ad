namespace SchoolBell.Windows.Models;

public class ToneManifest
{
    public List<Tone> Items { get; set; } = new();
}

/// <summary>
/// Etag is optional and may be null in the result.
/// </summary>
public record ToneDownloadResult(ToneDownloadStatus Status, string? Etag);
