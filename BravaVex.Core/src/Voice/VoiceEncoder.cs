using System;
using Concentus;
using Concentus.Enums;

namespace BravaVex.Core.Voice;

/// <summary>
/// Turns one 20 ms frame of the microphone into an Opus packet. Created per capture session and
/// used on one thread at a time; one frame in, one packet out, with nothing buffered between.
/// </summary>
public sealed class VoiceEncoder
{
    private readonly IOpusEncoder _opus;
    private readonly byte[] _packet = new byte[VoiceFormat.MaxPacketBytes];

    public VoiceEncoder()
    {
        // Use the managed codec only, so no native Opus binaries need to ship.
        OpusCodecFactory.AttemptToUseNativeLibrary = false;

        _opus = OpusCodecFactory.CreateEncoder(
            VoiceFormat.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _opus.Bitrate = VoiceFormat.Bitrate;
        // Mid-range complexity, trading encoder CPU for quality.
        _opus.Complexity = 5;
        _opus.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
    }

    public byte[] Encode(ReadOnlySpan<short> frame)
    {
        var n = _opus.Encode(frame, VoiceFormat.FrameSamples, _packet, _packet.Length);
        // The scratch buffer is reused, so only a copy of the n used bytes is handed out.
        return _packet.AsSpan(0, n).ToArray();
    }
}
