namespace CalraDex.ViewModels;

/// <summary>
/// One entry of the download limit combo box; 0 bytes per second means unlimited.
/// </summary>
public sealed class DownloadLimitOption
{
    public DownloadLimitOption(string label, long bytesPerSecond)
    {
        Label = label;
        BytesPerSecond = bytesPerSecond;
    }

    public string Label { get; }

    public long BytesPerSecond { get; }
}
