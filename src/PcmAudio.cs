/*
 * Reads decoded audio by calling a caller-supplied read callback repeatedly and storing the
 * interleaved samples in 8192-sample blocks. Read checks the format, each call's count, the
 * running total against the limit, and that every sample is finite. It then hands the total sample
 * count to the private constructor, which derives Frames. Every block is full except possibly the
 * last, which is trimmed to the samples it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MegabonkLevels
{
    /// <summary>Interleaved float PCM, stored in fixed-size blocks.</summary>
    public sealed class PcmAudio
    {
        /// <summary>Upper bound on decoded samples (about 11.6 minutes of stereo 48 kHz PCM).</summary>
        public const int MaxSamples = 67_108_864;

        /// Samples per block; a power of two.
        public const int BlockSamples = 8192;

        public int Channels { get; }
        public int SampleRate { get; }
        public int Frames { get; }
        public IReadOnlyList<float[]> Blocks { get; }

        private PcmAudio(int channels, int rate, int samples, List<float[]> blocks)
        {
            // Division is exact because Read accepts only counts that are multiples of channels.
            Channels = channels; SampleRate = rate; Frames = samples / channels;
            Blocks = blocks.AsReadOnly();
        }

        /// <summary>Pulls samples from the decoder until it returns 0. Each call must
        /// return between 0 and buffer.Length samples, a multiple of channels.</summary>
        public static PcmAudio Read(int channels, int rate, Func<float[], int, int> read,
            CancellationToken cancellation = default, int maxSamples = MaxSamples)
        {
            // Accepts mono or stereo, 8000 to 48000 Hz, and a limit of at least one frame that
            // stays within MaxSamples.
            if (channels is < 1 or > 2 || rate is < 8000 or > 48_000 ||
                maxSamples < channels || maxSamples > MaxSamples)
                throw new InvalidDataException("Unsupported PCM format or sample limit.");
            var blocks = new List<float[]>();
            int samples = 0, filled = 0;
            // The decoder always writes into transfer. Its samples are then copied into current,
            // the block being filled, so one call's samples can span two blocks.
            var transfer = new float[BlockSamples];
            var current = new float[BlockSamples];
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                int count = read(transfer, transfer.Length);
                cancellation.ThrowIfCancellationRequested();
                if (count < 0 || count > current.Length || count % channels != 0)
                    throw new InvalidDataException("Decoder returned invalid or incomplete PCM frames.");
                if (count == 0) break;
                // Written as a subtraction so that samples + count cannot overflow; samples
                // therefore never exceeds maxSamples.
                if (count > maxSamples - samples)
                    throw new InvalidDataException("Decoded audio exceeds the PCM sample limit.");
                for (int i = 0; i < count; i++)
                    if (!float.IsFinite(transfer[i]))
                        throw new InvalidDataException("Decoder returned non-finite PCM samples.");
                for (int copied = 0; copied < count;)
                {
                    // With filled 8000 and count 500, the first pass copies 192 samples and
                    // completes the block, and the second pass puts 308 samples into a fresh
                    // block.
                    int n = Math.Min(count - copied, current.Length - filled);
                    Array.Copy(transfer, copied, current, filled, n);
                    copied += n; filled += n;
                    if (filled == current.Length)
                    {
                        blocks.Add(current);
                        current = new float[BlockSamples];
                        filled = 0;
                    }
                }
                samples += count;
            }
            if (samples == 0) throw new InvalidDataException("Decoder returned no PCM frames.");
            // For 20000 samples the blocks hold 8192, 8192 and 3616 samples.
            if (filled > 0)
            {
                Array.Resize(ref current, filled);
                blocks.Add(current);
            }
            return new PcmAudio(channels, rate, samples, blocks);
        }
    }
}
