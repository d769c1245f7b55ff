using System;
using Concentus;

namespace BravaVex.Core.Voice;

/// <summary>
/// Decodes one speaker's Opus packets back to 20 ms frames. Stateful, since decoding reads back
/// across frames, so the decoder belongs to a single speaker rather than being shared.
/// </summary>
public sealed class VoiceDecoder
{
    private readonly IOpusDecoder _opus;

    public VoiceDecoder()
    {
        // Set before creation again, since a decoder may exist before any encoder.
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
        _opus = OpusCodecFactory.CreateDecoder(VoiceFormat.SampleRate, 1);
    }

    /// <summary>
    /// Decodes the frame into the caller's buffer, which holds one frame. A null packet is a
    /// concealment request to the decoder, which fills the gap from its own state.
    /// </summary>
    public void Decode(byte[] packet, short[] frame)
    {
        int decoded;
        try
        {
            decoded = _opus.Decode(
                packet is null ? ReadOnlySpan<byte>.Empty : packet, frame, VoiceFormat.FrameSamples, false);
        }
        catch (Exception)
        {
            // A corrupt packet costs one 20 ms gap rather than the speaker.
            decoded = 0;
        }

        if (decoded < VoiceFormat.FrameSamples)
        {
            // Zero whatever the decoder left unwritten, so a failure or short frame plays as
            // silence, not stale samples.
            Array.Clear(frame, Math.Max(0, decoded), VoiceFormat.FrameSamples - Math.Max(0, decoded));
        }
    }
}
