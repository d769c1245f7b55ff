using System;
using NAudio.Wave;
using BravaVex.Core.Voice;

namespace BravaVex.Calls;

/// <summary>
/// Voice through the Windows sound devices: the microphone comes in as 20 ms frames of 48 kHz mono,
/// and the other people's voices go out through the speakers, mixed.
///
/// The speakers' buffer is kept short: a longer one only delays what the others say.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsVoiceDevice : IVoiceDevice
{
    private static readonly WaveFormat Format = new(VoiceFormat.SampleRate, 16, 1);
    private const int DefaultDevice = -1;

    private readonly short[] _captured = new short[VoiceFormat.FrameSamples];
    private int _capturedCount;
    private WaveInEvent? _microphone;
    private WaveOutEvent? _speakers;
    private volatile bool _disposed;

    public event Action<string>? Notice;
    public event Action<string>? Failed;

    public void Start(Action<short[]> captured, Action<short[]> render)
    {
        // Speakers first: a call with no microphone is still a call, in one direction.
        _speakers = new WaveOutEvent { DeviceNumber = DefaultDevice, DesiredLatency = 120, NumberOfBuffers = 3 };
        _speakers.PlaybackStopped += (_, e) => { if (!_disposed) Failed?.Invoke(e.Exception is { } x ? $"The speakers stopped ({x.Message})." : "The speakers stopped."); };
        _speakers.Init(new MixedSound(render));
        _speakers.Play();

        if (WaveInEvent.DeviceCount == 0)
        {
            Notice?.Invoke("No microphone found: you can listen, not speak.");
            return;
        }
        try
        {
            // 20 ms buffers at 48 kHz mono give 960 samples each time, one frame per buffer when
            // the device keeps the size.
            _microphone = new WaveInEvent { DeviceNumber = DefaultDevice, WaveFormat = Format,
                BufferMilliseconds = VoiceFormat.FrameMs, NumberOfBuffers = 4 };
            _microphone.DataAvailable += (_, e) => OnRecorded(e.Buffer, e.BytesRecorded, captured);
            _microphone.RecordingStopped += (_, e) =>
            {
                if (!_disposed && e.Exception is { } x)
                    Notice?.Invoke($"The microphone stopped ({x.Message}): you can listen, not speak.");
            };
            _microphone.StartRecording();
        }
        catch (Exception e)
        {
            _microphone?.Dispose();
            _microphone = null;
            Notice?.Invoke($"The microphone didn't start ({e.Message}): you can listen, not speak.");
        }
    }

    private void OnRecorded(byte[] buffer, int bytes, Action<short[]> captured)
    {
        // Samples are gathered into 960-sample frames whatever size buffer the device delivers; a
        // leftover part waits for the next buffer.
        for (var i = 0; i + 1 < bytes; i += 2)
        {
            _captured[_capturedCount++] = (short)(buffer[i] | buffer[i + 1] << 8);      // mono: a 16-bit LE sample
            if (_capturedCount == _captured.Length)
            {
                // The same array is handed over each time, so the callee must use or copy it
                // before returning.
                captured(_captured);
                _capturedCount = 0;
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // Stopping may throw if a device already failed; disposing still follows.
        try { _microphone?.StopRecording(); _speakers?.Stop(); } catch (Exception) { }
        _microphone?.Dispose();
        _speakers?.Dispose();
    }

    /// <summary>Asks for one mixed frame at a time, as the speakers need it.</summary>
    private sealed class MixedSound : IWaveProvider
    {
        private readonly Action<short[]> _render;
        private readonly short[] _frame = new short[VoiceFormat.FrameSamples];
        /// <summary>
        /// Starts full, so the first Read asks for a mix right away.
        /// </summary>
        private int _used = VoiceFormat.FrameSamples;      // nothing mixed yet

        public MixedSound(Action<short[]> render) => _render = render;

        public WaveFormat WaveFormat => Format;

        public int Read(byte[] buffer, int offset, int count)
        {
            var written = 0;
            // Writes whole 16-bit samples only; an odd last byte of count is left out and not
            // counted.
            for (; written + 1 < count; written += 2)
            {
                if (_used == _frame.Length)
                {
                    _render(_frame);
                    _used = 0;
                }
                var sample = _frame[_used++];
                buffer[offset + written] = (byte)sample;
                buffer[offset + written + 1] = (byte)(sample >> 8);
            }
            // Never returns less than asked for, barring that odd byte, so playback never sees an
            // end of stream.
            return written;
        }
    }
}
