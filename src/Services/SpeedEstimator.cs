/*
 * Turns cumulative byte counts into a transfer rate over a sliding time window, two seconds by
 * default, measured in Stopwatch ticks. Reset starts the window with one sample. Each Update adds
 * a sample, drops ones older than the window, and compares the newest with the oldest still kept.
 */
using System.Diagnostics;

namespace CalraDex.Services;

public sealed class SpeedEstimator
{
    private readonly long _windowTicks;
    private readonly Queue<(long Bytes, long Timestamp)> _samples = new();

    public SpeedEstimator(TimeSpan? window = null)
    {
        var effective = window ?? TimeSpan.FromSeconds(2);
        _windowTicks = (long)(effective.TotalSeconds * Stopwatch.Frequency);
    }

    public void Reset(long bytes)
    {
        _samples.Clear();
        _samples.Enqueue((bytes, Stopwatch.GetTimestamp()));
    }

    /// <summary>
    /// Returns 0 when fewer than two samples remain, when the span is 0.2 s or shorter, or when the
    /// count has not grown. For example, 1,000,000 more bytes over 0.5 s gives 2,000,000 bytes per
    /// second.
    /// </summary>
    public double Update(long bytes)
    {
        var now = Stopwatch.GetTimestamp();
        _samples.Enqueue((bytes, now));
        Trim(now);

        if (_samples.Count < 2)
        {
            return 0;
        }

        var (oldBytes, oldTimestamp) = _samples.Peek();
        var elapsedSeconds = (now - oldTimestamp) / (double)Stopwatch.Frequency;
        if (elapsedSeconds <= 0.2)
        {
            return 0;
        }

        var delta = bytes - oldBytes;
        if (delta <= 0)
        {
            return 0;
        }

        return delta / elapsedSeconds;
    }

    /// <summary>
    /// At least one sample always stays, so after a long pause the oldest sample can be older than
    /// the window.
    /// </summary>
    private void Trim(long now)
    {
        while (_samples.Count > 1)
        {
            var sample = _samples.Peek();
            if (now - sample.Timestamp <= _windowTicks)
            {
                break;
            }

            _samples.Dequeue();
        }
    }
}
