/*
 * Keeps one created track object current and at most one background decode running. Switch takes
 * its audio from a matching prefetch or decodes synchronously, creates the object, lets the caller
 * start it, and only then destroys the old one. Prefetch starts a cancellable decode on the thread
 * pool. Every public call checks that it runs on the constructing thread, and Dispose cancels any
 * decode and destroys the current object.
 */
namespace MegabonkLevels;

/// <summary>Owns one active and optionally one prefetched track on the Unity main thread.</summary>
public sealed class RuntimeMusicOwner<T> : IDisposable where T : class
{
    private readonly Func<string, CancellationToken, PcmAudio> _decode;
    private readonly Func<string, PcmAudio, T> _create;
    private readonly Action<T> _destroy;
    /// <summary>
    /// This is captured at construction, and CheckThread compares every later public call against
    /// it.
    /// </summary>
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    private CancellationTokenSource? _cancellation;
    private Task<PcmAudio>? _prefetch;
    private string? _next;
    private string? _currentName;
    private bool _disposed;

    public T? Current { get; private set; }

    public RuntimeMusicOwner(Func<string, CancellationToken, PcmAudio> decode, Func<string, PcmAudio, T> create, Action<T> destroy)
    {
        _decode = decode;
        _create = create;
        _destroy = destroy;
    }

    /// <summary>Creates, lets the caller start playback, and destroys the replaced Unity object only after success.</summary>
    public void Switch(string name, Action<T> play)
    {
        ThrowIfDisposed();
        PcmAudio audio;
        if (name == _next && _prefetch is not null)
        {
            // A faulted or canceled prefetch rethrows here, and the finally clears the prefetch
            // state either way, so a later Prefetch starts fresh.
            try { audio = _prefetch.GetAwaiter().GetResult(); }
            finally { ClearPrefetch(); }
        }
        else
        {
            CancelPrefetch();
            audio = _decode(name, CancellationToken.None);
        }

        var next = _create(name, audio);
        // If play throws, the new object is destroyed and Current, _currentName and the old object
        // are left untouched.
        try { play(next); }
        catch
        {
            _destroy(next);
            throw;
        }
        var previous = Current;
        Current = next;
        _currentName = name;
        if (previous is not null)
        {
            _destroy(previous);
        }
    }

    public void Prefetch(string name)
    {
        ThrowIfDisposed();
        if (name == _next && _prefetch is not null)
        {
            return;
        }
        // Any different pending decode is canceled and waited for first, so at most one decode
        // runs at a time.
        CancelPrefetch();
        // No decode is started for null or for the name that is already current.
        if (name is null || name == _currentName)
        {
            return;
        }
        _next = name;
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        // Passing the token to Task.Run as well means a cancel that arrives before the task starts
        // ends it without running the decode.
        _prefetch = Task.Run(() => _decode(name, token), token);
    }

    private void CancelPrefetch()
    {
        if (_prefetch is null)
        {
            return;
        }
        _cancellation!.Cancel();
        // This blocks until the decode finishes or observes the token, and any result or exception
        // is discarded.
        try { _prefetch.GetAwaiter().GetResult(); }
        catch (Exception) { }
        finally { ClearPrefetch(); }
    }

    private void ClearPrefetch()
    {
        _prefetch = null;
        _next = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    private void ThrowIfDisposed()
    {
        CheckThread();
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(RuntimeMusicOwner<T>));
        }
    }

    public void Dispose()
    {
        CheckThread();
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        CancelPrefetch();
        var current = Current;
        Current = null;
        _currentName = null;
        if (current is not null)
        {
            _destroy(current);
        }
    }

    private void CheckThread()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            throw new InvalidOperationException("Runtime music ownership must stay on its creating thread.");
        }
    }
}
