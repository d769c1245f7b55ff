using System;

namespace BravaVex.Core.Voice;

/// <summary>
/// What one voice packet needs in order to be decoded and played: the sample format, the frame
/// size, and a rough measure of how loud a frame is so that silence over an open microphone can
/// be recognised locally instead of being mistaken for someone still speaking.
/// </summary>
public static class VoiceFormat
{
    /// <summary>Opus is natively 48 kHz and that is the only rate the client captures and plays at.</summary>
    public const int SampleRate = 48000;

    /// <summary>The length of one voice packet.</summary>
    public const int FrameMs = 20;

    /// <summary>
    /// 48000 × 20 / 1000 = 960 samples per frame, mono.
    /// </summary>
    public const int FrameSamples = SampleRate * FrameMs / 1000;

    public const int Bitrate = 32000;

    /// <summary>
    /// The largest packet Opus can produce, so the encoder's output buffer never runs short.
    /// </summary>
    public const int MaxPacketBytes = 1275;

    /// <summary>
    /// Whether a frame holds anything worth counting as speech. Mean power against a threshold is all
    /// that is wanted here; it drives the speaking indication, and a false positive costs a
    /// momentary badge rather than correctness.
    /// </summary>
    public static bool IsLoud(ReadOnlySpan<short> frame)
    {
        long total = 0;
        foreach (var s in frame)
        {
            // Squared in long: one sample can reach 2^30, which would overflow int summed over 960
            // samples.
            total += (long)s * s;
        }

        // An empty frame is never loud and is never divided by. 250000 mean power is an RMS of
        // 500.
        return frame.Length > 0 && total / frame.Length > 250000;
    }
}
