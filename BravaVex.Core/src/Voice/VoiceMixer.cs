using System;
using System.Collections.Generic;

namespace BravaVex.Core.Voice;

/// <summary>
/// Mixes every heard speaker into one 20 ms frame for the device to play, and remembers when each
/// speaker last was loud so that the interface can show who is speaking. Every speaker keeps its
/// own jitter buffer and decoder; their output is summed here rather than on the capture side,
/// so adding a speaker never disturbs another's packets or state.
/// </summary>
public sealed class VoiceMixer
{
    /// <summary>How long after the last speech a speaker is still reported as talking.</summary>
    public const int SpeakingMs = 400;

    private sealed class Speaker
    {
        public JitterBuffer Buffer { get; } = new();
        public VoiceDecoder Decoder { get; } = new();
        /// <summary>
        /// Halved so that TickCount64 minus this cannot overflow, and a new speaker reads as long
        /// silent.
        /// </summary>
        public long LoudAt { get; set; } = long.MinValue / 2;
    }

    private readonly object _gate = new();
    private readonly Dictionary<Guid, Speaker> _speakers = new();
    /// <summary>
    /// int holds the sum of many 16-bit speakers without wrapping before the clamp.
    /// </summary>
    private readonly int[] _sum = new int[VoiceFormat.FrameSamples];
    private readonly short[] _decoded = new short[VoiceFormat.FrameSamples];

    /// <summary>Files a received frame against its speaker, creating the speaker on first hearing.</summary>
    public void Put(Guid speaker, uint seq, byte[] packet)
    {
        lock (_gate)
        {
            if (!_speakers.TryGetValue(speaker, out var entry))
            {
                _speakers[speaker] = entry = new Speaker();
            }

            entry.Buffer.Put(seq, packet);
        }
    }

    /// <summary>Drops everything held for a speaker who has gone, so their audio and badge end at once.</summary>
    public void Forget(Guid speaker)
    {
        lock (_gate)
        {
            _speakers.Remove(speaker);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _speakers.Clear();
        }
    }

    /// <summary>Whether the speaker was loud within the last <see cref="SpeakingMs"/>.</summary>
    public bool IsSpeaking(Guid speaker)
    {
        lock (_gate)
        {
            return _speakers.TryGetValue(speaker, out var entry)
                && Environment.TickCount64 - entry.LoudAt < SpeakingMs;
        }
    }

    /// <summary>
    /// Mixes one frame into the caller's buffer, which holds [VoiceFormat.FrameSamples]. The
    /// speakers are summed and clipped to the 16-bit range.
    /// </summary>
    public void Read(short[] output)
    {
        // Cleared outside the lock; only one Read at a time is assumed to use these buffers.
        Array.Clear(_sum);

        lock (_gate)
        {
            foreach (var entry in _speakers.Values)
            {
                // A speaker still filling, or just reset after silence, adds nothing to the mix.
                if (!entry.Buffer.TryNext(out var packet))
                {
                    continue;
                }

                // Decoding runs even for a null packet, so the decoder's state stays in step with
                // the stream.
                entry.Decoder.Decode(packet, _decoded);
                // Concealed frames do not count as speech.
                if (packet is not null && VoiceFormat.IsLoud(_decoded))
                {
                    entry.LoudAt = Environment.TickCount64;
                }

                for (var i = 0; i < _sum.Length; i++)
                {
                    _sum[i] += _decoded[i];
                }
            }
        }

        // A short output buffer gets only its first samples; a longer one keeps its tail
        // unchanged.
        var count = Math.Min(output.Length, _sum.Length);
        for (var i = 0; i < count; i++)
        {
            // Two full-scale speakers sum to about 65534 and are clipped to 32767.
            output[i] = (short)Math.Clamp(_sum[i], short.MinValue, short.MaxValue);
        }
    }
}
