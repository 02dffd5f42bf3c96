using System.Threading;
using NLayer;

namespace MegabonkLevels;

/// <summary>
/// MP3 is the one format Unity does not decode, and it is the expected format for sourced music.
/// NLayer is a byte[] decoder, so this is the only place its file is ever opened.
/// Decoding happens off Unity; the caller touches Unity only afterwards.
/// </summary>
public static class Mp3Decoder
{
    /// <summary>The largest MP3 the player may select.</summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>Decodes outside Unity and returns one completed immutable PCM value.</summary>
    public static PcmAudio Decode(string path, CancellationToken cancellation = default)
    {
        // Checked before the file is opened, so a cancelled request does no I/O.
        cancellation.ThrowIfCancellationRequested();

        // Own the handle in a using: NLayer's MpegFile(Stream) does not dispose what it was given.
        using var file = File.OpenRead(path);
        // Checks the length before decoding: an empty file has nothing to decode, and over 64 MiB
        // (67,108,864 bytes) is refused outright.
        if (file.Length == 0 || file.Length > MaxFileBytes)
            throw new InvalidDataException("MP3 is empty or exceeds the 64 MiB input limit.");

        using var mpeg = new MpegFile(file);

        // The same 64 MiB figure is passed as the output cap, bounding the decoded PCM as well as
        // the input.
        return PcmAudio.Read(
            mpeg.Channels,
            mpeg.SampleRate,
            (buffer, count) => mpeg.ReadSamples(buffer, 0, count),
            cancellation,
            (int)MaxFileBytes
        );
    }
}
