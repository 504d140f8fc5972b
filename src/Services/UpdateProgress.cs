/*
 * Snapshot of update progress: stage, file and byte counters, speed, and estimated remaining
 * times.
 */
namespace CalraDex.Services;

public sealed class UpdateProgress
{
    public string Stage { get; set; } = "";
    public string? CurrentFile { get; set; }

    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }

    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }

    public long CurrentFileBytesDone { get; set; }
    public long CurrentFileBytesTotal { get; set; }

    public double CurrentSpeedBytesPerSecond { get; set; }

    public TimeSpan? CurrentFileEta { get; set; }
    public TimeSpan? OverallEta { get; set; }

    /// <summary>
    /// Both percentages are 0 when the total is zero, which avoids dividing by it. For example, 250
    /// of 1000 bytes gives 25.
    /// </summary>
    public double Percent => BytesTotal > 0
        ? (BytesDone * 100.0) / BytesTotal
        : 0;

    public double CurrentFilePercent => CurrentFileBytesTotal > 0
        ? (CurrentFileBytesDone * 100.0) / CurrentFileBytesTotal
        : 0;
}
