/*
 * Turns track names from a custom library into switches on the owner, and keeps a playlist in the
 * library's order in step with the selection. After each switch, the playlist moves past the
 * chosen name and the following track's path is prefetched, so the next step can reuse that
 * decode. Track numbers are one-based.
 */
namespace MegabonkLevels;

public sealed class RuntimeMusicSession<T> : IDisposable where T : class
{
    private readonly CustomMusicLibrary _library;
    private readonly RuntimeMusicOwner<T> _owner;
    private readonly RadioPlaylist _playlist;

    public T? Current => _owner.Current;

    public RuntimeMusicSession(CustomMusicLibrary library, RuntimeMusicOwner<T> owner)
    {
        _library = library;
        _owner = owner;
        _playlist = RadioPlaylist.PreserveOrder(library.Names);
    }

    public void Select(string name, Action<T> play)
    {
        var path = _library.Resolve(name) ?? throw new FileNotFoundException("No discovered custom track '" + name + "'.");
        _owner.Switch(path, play);
        // The playlist is advanced using the library's own spelling of the name, matched ignoring
        // case, because the caller's casing may differ from it.
        var canonical = _library.Names.First(entry => string.Equals(entry, name, StringComparison.OrdinalIgnoreCase));
        _playlist.StartAfter(canonical);
        _owner.Prefetch(_library.Resolve(_playlist.Peek())!);
    }

    public IReadOnlyList<string> Names => _playlist.Names;
    public int CurrentNumber => _playlist.CurrentNumber;
    public void PlayNext(Action<T> play) => Select(_playlist.Next(), play);

    public void PlayPrevious(Action<T> play) => Select(_playlist.Previous(), play);

    public void PlayTrack(int number, Action<T> play)
    {
        if (number < 1 || number > _playlist.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(number), $"Track {number} is not between 1 and {_playlist.Count}.");
        }

        Select(_playlist.Names[number - 1], play);
    }

    public void Dispose() => _owner.Dispose();
}
