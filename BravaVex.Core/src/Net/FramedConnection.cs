namespace BravaVex.Core.Net;

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using BravaVex.Core.Protocol;

/// <summary>
/// One TCP connection speaking BravaVex's length-prefixed framing.
/// Reads on one task, writes from a queue on another. Either side failing calls
/// <see cref="Close"/> once, raises <see cref="Closed"/> once, and after that every
/// further call is a no-op - so neither end needs to care who closed first.
/// </summary>
public sealed class FramedConnection : IDisposable
{
    /// <summary>
    /// This is 536,870,912 bytes, which still fits an int; a larger length prefix is treated as
    /// corrupt rather than allocated.
    /// </summary>
    private const int MaxFrameBytes = 512 * 1024 * 1024;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;

    /// <summary>
    /// Frames queued but not yet on the wire. <see cref="Send"/> only queues, so it never waits
    /// on the network.
    /// </summary>
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });

    private readonly CancellationTokenSource _stop = new();
    private int _closed;

    /// <summary>Bytes queued for the wire and not yet written.</summary>
    private long _queuedBytes;
    public long QueuedBytes => Interlocked.Read(ref _queuedBytes);

    /// <summary>When anything last arrived from the other end, as <see cref="Environment.TickCount64"/>.</summary>
    private long _lastReceived = Environment.TickCount64;
    public long LastReceived => Volatile.Read(ref _lastReceived);

    public FramedConnection(TcpClient client)
    {
        _client = client;
        // Edits are small and frequent, so Nagle's delay would hold each one back waiting for
        // more.
        _client.NoDelay = true;
        _stream = client.GetStream();
        // This is captured now because after Close the socket can no longer report it.
        RemoteEndPoint = client.Client.RemoteEndPoint;
    }

    public EndPoint? RemoteEndPoint { get; }
    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    public event Action<FramedConnection, Message>? MessageReceived;

    /// <summary>Raised once, with <c>null</c> for a clean close and an exception otherwise.</summary>
    public event Action<FramedConnection, Exception?>? Closed;

    public void Start()
    {
        _ = Task.Run(ReadLoopAsync);
        _ = Task.Run(WriteLoopAsync);
    }

    /// <summary>Queues a message for the wire. Never waits for it, so it can't block whatever thread called.</summary>
    public void Send(Message message) => SendFrame(MessageCodec.EncodeFrame(message));

    /// <summary>
    /// Queues a frame that is already encoded. A frame is self-contained, so one encoded once can
    /// be handed to any number of connections without re-encoding it. Callers that mutate a frame
    /// afterwards must copy first.
    /// </summary>
    public void SendFrame(byte[] frame)
    {
        if (IsClosed) return;
        // The count goes up before the frame enters the queue, so the write loop's decrement can't
        // leave QueuedBytes briefly negative.
        Interlocked.Add(ref _queuedBytes, frame.Length);
        if (!_outgoing.Writer.TryWrite(frame)) Interlocked.Add(ref _queuedBytes, -frame.Length);   // the channel is unbounded, so this shouldn't happen, but don't count it if it does
    }

    /// <summary>Lets anything already queued reach the wire, and then hangs up. Used on orderly shutdown.</summary>
    public void CloseAfterSending() => _outgoing.Writer.TryComplete();

    private async Task ReadLoopAsync()
    {
        Exception? error = null;
        try
        {
            var header = new byte[4];
            while (!_stop.IsCancellationRequested)
            {
                // The 4-byte header is a little-endian body length; ReadExactlyAsync throws
                // EndOfStreamException if the peer closes partway through.
                await _stream.ReadExactlyAsync(header, _stop.Token).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                // A zero length is rejected too, since every message encodes to at least one byte
                // of body.
                if (length is <= 0 or > MaxFrameBytes)
                    throw new InvalidDataException($"Bad frame length {length}: not a BravaVex peer, or a corrupt stream.");

                var body = new byte[length];
                await _stream.ReadExactlyAsync(body, _stop.Token).ConfigureAwait(false);
                // This stamps the time only once a whole frame has arrived, so a peer that stalls
                // mid-frame still looks silent.
                Volatile.Write(ref _lastReceived, Environment.TickCount64);
                // Handlers run on the read task, so a slow handler holds up the reading of the
                // next frame.
                MessageReceived?.Invoke(this, MessageCodec.Decode(body));
            }
        }
        catch (OperationCanceledException) { }
        catch (EndOfStreamException) { }          // the other end shut down cleanly
        catch (IOException) when (IsClosed) { }   // we closed it ourselves, and the read was the thing that noticed
        catch (Exception ex) { error = ex; }
        Close(error);
    }

    private async Task WriteLoopAsync()
    {
        Exception? error = null;
        try
        {
            // This ends normally when the writer is completed by CloseAfterSending or Close; Close
            // also cancels, so frames left in the queue are dropped then.
            await foreach (var frame in _outgoing.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                await _stream.WriteAsync(frame, _stop.Token).ConfigureAwait(false);
                Interlocked.Add(ref _queuedBytes, -frame.Length);
            }
            // This is reached only after an orderly completion, so the frames already queued have
            // been written before the hang-up.
            await _stream.FlushAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!IsClosed) { error = ex; }
        catch (Exception) { /* the read side saw it first, and already said why */ }
        Close(error);
    }

    /// <summary>Idempotent. Safe to call from anywhere, and the first call is the one that counts.</summary>
    public void Close(Exception? error = null)
    {
        // Only the first caller gets past the exchange, so Closed is raised exactly once,
        // whichever loop fails first.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _outgoing.Writer.TryComplete();
        _stop.Cancel();
        // Closing the client makes any pending read or write fail; the loops then see IsClosed and
        // report no second error.
        try { _client.Close(); } catch { /* already gone */ }
        Closed?.Invoke(this, error);
    }

    public void Dispose() => Close();
}
