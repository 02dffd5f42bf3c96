using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>
/// Which radio track plays next: the library in order, one track after another, wrapping round to
/// the first after the last. Tracks can also be stepped back through or picked by number.
/// </summary>
public sealed class RadioPlaylist
{
    readonly IReadOnlyList<string> _clips;
    int _index;

    // The track now playing, or -1 before any has been chosen.
    int _current = -1;

    /// <param name="clipNames">The library, in any order: it is sorted first so the result does not depend on the order the game happened to list its tracks in.</param>
    public RadioPlaylist(IEnumerable<string> clipNames) : this(clipNames, preserveOrder: false) { }

    RadioPlaylist(IEnumerable<string> clipNames, bool preserveOrder)
    {
        // Duplicates are dropped so that no track plays twice in one round.
        var distinct = clipNames.Distinct();
        // Ordinal comparison keeps the order the same whatever the culture.
        _clips = preserveOrder ? distinct.ToList() : distinct.OrderBy(name => name, StringComparer.Ordinal).ToList();
    }

    /// <summary>The library in playback order.</summary>
    public IReadOnlyList<string> Names => _clips;

    public int Count => _clips.Count;

    /// <summary>The 1 based position of the track now playing; 0 before any has been chosen.</summary>
    public int CurrentNumber => _current + 1;

    /// <summary>A playlist that keeps the library in the order it was given.</summary>
    public static RadioPlaylist PreserveOrder(IEnumerable<string> clipNames) => new RadioPlaylist(clipNames, preserveOrder: true);

    /// <summary>
    /// Positions the playlist so that <see cref="Next"/> goes on from <paramref name="clip"/>, for when
    /// the radio is switched off while it is playing and later switched back on.
    /// </summary>
    public void StartAfter(string clip)
    {
        // An unknown clip leaves the position as it was.
        var at = _clips.ToList().IndexOf(clip);
        if (at >= 0)
        {
            _current = at;
            // Wraps to 0 after the last track.
            _index = (at + 1) % _clips.Count;
        }
    }

    /// <summary>
    /// A track's playback clock runs forward and snaps back to zero when it reaches its end and loops.
    /// A jump back of more than a second between two polls means the clip has wrapped.
    /// </summary>
    public static bool LoopWrapped(float previousTime, float currentTime) => previousTime - currentTime > 1f;

    /// <summary>
    /// The track that <see cref="Next"/> would play, without moving on.
    /// </summary>
    public string Peek()
    {
        // The modulo keeps the read in range even when the index was set against another count.
        return _clips.Count == 0 ? null : _clips[_index % _clips.Count];
    }

    public string Next()
    {
        if (_clips.Count == 0)
        {
            return null;
        }
        return Choose(_index % _clips.Count);
    }

    /// <summary>
    /// The track before the one that is now playing, in list order; the last track when none has been
    /// chosen yet. Playing on with <see cref="Next"/> continues from there.
    /// </summary>
    public string Previous()
    {
        if (_clips.Count == 0)
        {
            return null;
        }
        var count = _clips.Count;
        // Adding count before the modulo keeps the result from going negative: with 4 tracks and
        // the first playing, 0 - 1 + 4 gives 3, the last track.
        var at = ((_current < 0 ? count - 1 : _current - 1) + count) % count;
        return Choose(at);
    }

    /// <summary>The track at a 1 based position, as the console lists them; null when the position is outside the library.</summary>
    public string Select(int number)
    {
        if (number < 1 || number > _clips.Count)
        {
            return null;
        }
        return Choose(number - 1);
    }

    /// <summary>Marks a track as playing and arms the one that follows it.</summary>
    string Choose(int at)
    {
        _current = at;
        // Next plays the following track, wrapping from the last to the first.
        _index = (at + 1) % _clips.Count;
        return _clips[at];
    }
}
