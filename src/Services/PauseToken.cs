namespace CalraDex.Services;

/// <summary>
/// The default token has no source and never pauses.
/// </summary>
public readonly struct PauseToken
{
    private readonly PauseTokenSource? _source;

    internal PauseToken(PauseTokenSource source)
    {
        _source = source;
    }

    public Task WaitWhilePausedAsync(CancellationToken ct)
    {
        return _source?.WaitWhilePausedAsync(ct) ?? Task.CompletedTask;
    }
}

/// <summary>
/// While paused, every WaitWhilePausedAsync waits on one task that Resume completes.
/// </summary>
public sealed class PauseTokenSource
{
    private TaskCompletionSource? _resumed;

    public PauseToken Token => new(this);

    public void Pause()
    {
        Interlocked.CompareExchange(
            ref _resumed,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            null);
    }

    public void Resume()
    {
        Interlocked.Exchange(ref _resumed, null)?.TrySetResult();
    }

    internal Task WaitWhilePausedAsync(CancellationToken ct)
    {
        return Volatile.Read(ref _resumed)?.Task.WaitAsync(ct) ?? Task.CompletedTask;
    }
}
