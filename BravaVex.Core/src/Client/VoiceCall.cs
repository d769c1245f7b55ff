using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using BravaVex.Core.Voice;

namespace BravaVex.Core.Client;

/// <summary>
/// The voice channel a drawing chats over.
/// </summary>
/// <remarks>
/// The connection is a second one, on purpose: a stalled media stream must not be what holds up a
/// proposal. Neither side ever waits on the other end: capture runs on the device's own thread and
/// playback reads what is already mixed, so a late frame is dropped rather than waited for.
/// </remarks>
internal sealed class VoiceCall : IDisposable
{
    /// <summary>Over this much queued behind the wire, a capture sample is dropped.</summary>
    /// <remarks>
    /// Speech is real time, so bytes banking up behind a stalled TCP link are not "in flight": they
    /// are stale voice, and when they finally move they arrive as a round trip's worth of delay that
    /// the paired device pipes straight back in as echo. The cap only bites when the wire genuinely
    /// could not take the voice.
    /// </remarks>
    private const long MaxQueuedBytes = 16 * 1024;
    private readonly IVoiceDevice _device;
    private FramedConnection? _connection;
    /// <summary>
    /// Bumped by every Connect and Disconnect; a pending connect attempt keeps its result only if
    /// the number it took still matches.
    /// </summary>
    private int _generation;
    private volatile bool _muted, _connectionLost, _disposed;
    private volatile string? _failed;
    /// <summary>
    /// Read and advanced only under the encoder lock, so sequence numbers follow encode order;
    /// wraps past uint.MaxValue back to zero.
    /// </summary>
    private uint _seq;
    private long _framesSent;

    // Guards the connection and the generation that decides which connect attempt still counts.
    private readonly object _gate = new();

    // Opus keeps state across frames, so encoding and the sequence number move together under
    // the encoder's own lock.
    private readonly VoiceEncoder _encoder = new();
    private readonly ConcurrentQueue<string> _notices = new();

    /// <summary>Incoming audio, fed by the connection <see cref="Connect"/> opens.</summary>
    /// <remarks>
    /// Built here rather than supplied, and nothing else gets to use it.
    /// </remarks>
    public VoiceMixer Mixer { get; } = new();

    // The moment the gate was last opened. Ticks as a long rather than a TimeSpan so the capture
    // thread writes it and the paint thread reads it without a lock; a 64-bit field cannot be
    // marked volatile, so Interlocked.Read/Exchange is what stays torn-free.
    private long _loudAt = long.MinValue / 4;

    /// <summary>
    /// Hooks the device events here, so notices and failures raised before Start are still
    /// captured.
    /// </summary>
    public VoiceCall(IVoiceDevice device, bool muted)
    {
        _device = device;
        _muted = muted;
        device.Notice += _notices.Enqueue;
        // Only the first failure reason is kept; later ones are ignored.
        device.Failed += reason => _failed ??= reason;
    }

    public bool Muted { get => _muted; set => _muted = value; }
    public bool IsConnected { get { lock (_gate) return _connection is { IsClosed: false }; } }

    public bool ConnectionLost => _connectionLost;
    public long FramesSent => Interlocked.Read(ref _framesSent);
    public string? Failed => _failed;

    /// <summary>Whether the gate is open this instant, for the widget's own light.</summary>
    public bool IsSpeaking => !_muted && Environment.TickCount64 - Interlocked.Read(ref _loudAt) < VoiceMixer.SpeakingMs;

    /// <summary>Takes one message the device noted (the device runs where nothing may throw).</summary>
    public bool TryTakeNotice(out string? text) => _notices.TryDequeue(out text);

    /// <summary>
    /// The device owns both threads: captured frames feed OnCaptured, and playback pulls whatever
    /// Mixer has ready.
    /// </summary>
    public void Start() => _device.Start(OnCaptured, Mixer.Read);

    /// <summary>Joins the room's voice channel, dropping any connection already held.</summary>
    public void Connect(string host, int port, Guid clientId, Guid ticket)
    {
        FramedConnection? old;
        int generation;
        lock (_gate)
        {
            old = _connection;
            _connection = null;
            generation = ++_generation;     // retires a connect that is still landing on the old one
            _connectionLost = false;        // a fresh attempt clears the prior loss signal
        }
        // Closed outside the gate, so the Closed handler that takes the gate cannot deadlock with
        // this caller.
        old?.Close(null);

        _ = Task.Run(async () =>
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                // Bound the connect so a relay that has gone silent cannot strand this detached task forever.
                using var connectCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                await tcp.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                tcp.Dispose();
                // A failed connect reports a loss only when no newer Connect or Disconnect has
                // replaced this attempt and the call is not disposed.
                lock (_gate) if (generation == _generation && !_disposed) _connectionLost = true;
                return;
            }
            var connection = new FramedConnection(tcp);
            // The hello is queued first, before the connection is installed where the capture
            // thread can send on it, carrying the ticket that identifies this client to the relay.
            connection.Send(new VoiceHelloMessage(clientId, ticket));
            lock (_gate)
            {
                // A newer attempt, a Disconnect or Dispose arrived while this socket was
                // connecting, so this socket is discarded instead of installed.
                if (generation != _generation || _disposed) { connection.Close(null); return; }
                _connection = connection;
            }
            connection.MessageReceived += (_, message) =>
            {
                // Oversized packets are dropped before they reach the mixer.
                if (message is VoicePostedMessage voice && voice.Data.Length <= VoiceFormat.MaxPacketBytes)
                    Mixer.Put(voice.ClientId, voice.Seq, voice.Data);
            };
            // Only if this connection is still THE connection, or reconnecting would be declared
            // lost by its own predecessor's close.
            connection.Closed += (closed, _) =>
            { lock (_gate) { if (ReferenceEquals(_connection, closed)) { _connection = null; _connectionLost = true; } } };
            // Handlers are attached before Start, so no message or close event can be missed.
            connection.Start();
        });
    }

    public void Disconnect()
    {
        FramedConnection? old;
        // Bumping the generation also retires any connect still in flight.
        lock (_gate) { _generation++; old = _connection; _connection = null; _connectionLost = false; }
        old?.Close(null);
        // Audio buffered from this call means nothing to the next one.
        Mixer.Clear();
    }

    /// <summary>Drops a client's audio from the mix.</summary>
    public void Forget(Guid clientId) => Mixer.Forget(clientId);

    // Runs on the device's capture thread: takes the current connection under the gate, then
    // encodes under the encoder's lock and sends.
    private void OnCaptured(short[] frame)
    {
        if (_muted || _disposed) return;
        // Recorded even when nothing gets sent, so IsSpeaking reflects the microphone rather than
        // the link.
        if (VoiceFormat.IsLoud(frame)) Interlocked.Exchange(ref _loudAt, Environment.TickCount64);
        FramedConnection? connection;
        byte[] packet;
        uint seq;
        // Only the read happens under the gate; encoding and sending run outside it, so the
        // capture thread never holds the gate during I/O.
        lock (_gate) connection = _connection;
        // Never bank speech during a reconnect or a stall: stale voice arrives meaningless and
        // pipes back as echo (the round-trip delay above).
        if (connection is null || connection.IsClosed || connection.QueuedBytes > MaxQueuedBytes) return;
        // Encoding and the increment share one lock so each sequence number belongs to exactly the
        // packet encoded with it.
        lock (_encoder) { packet = _encoder.Encode(frame); seq = _seq++; }
        connection.Send(new VoiceFrameMessage(seq, packet));
        Interlocked.Increment(ref _framesSent);
    }

    public void Dispose()
    {
        // A second Dispose does nothing; the flag is set before Disconnect, so a connect still
        // landing sees it and closes its own socket.
        if (_disposed) return;
        _disposed = true;
        Disconnect();
        // Device teardown can legitimately fail (a driver that already let go, an endpoint
        // unplugged mid-call), and leaving the call needs to succeed regardless.
        try { _device.Dispose(); } catch (Exception) { }
    }
}
