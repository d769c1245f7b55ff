namespace BravaVex.Core.Net;

using System.Net.Sockets;
using BravaVex.Core.Protocol;

/// <summary>
/// Asks whether something at an address is really a BravaVex session - one frame out, one frame
/// back, and nothing changes on either side.
/// </summary>
public static class SessionProbe
{
    private const int MaxProbeFrameBytes = 4 * 1024 * 1024;

    public static async Task<ProbeReplyMessage> QueryAsync(string host, int port, TimeSpan timeout,
        CancellationToken cancellation = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One deadline covers connect, send and reply together, so the timeout bounds the whole
        // exchange.
        deadline.CancelAfter(timeout);

        using var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, deadline.Token).ConfigureAwait(false);
            var stream = client.GetStream();

            // The probe is a single frame, and the reply is read straight off the stream with no
            // FramedConnection involved.
            await stream.WriteAsync(MessageCodec.EncodeFrame(new ProbeMessage(2)), deadline.Token).ConfigureAwait(false);

            var header = new byte[4];
            await stream.ReadExactlyAsync(header, deadline.Token).ConfigureAwait(false);
            var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header);

            // A probe reply is small; anything declaring more than this isn't a BravaVex session.
            if (length <= 0 || length > MaxProbeFrameBytes)
                throw new InvalidDataException("Something answered, but it isn't a BravaVex session.");

            var body = new byte[length];
            await stream.ReadExactlyAsync(body, deadline.Token).ConfigureAwait(false);
            return MessageCodec.Decode(body) as ProbeReplyMessage
                ?? throw new InvalidDataException("Something answered, but it isn't a BravaVex session.");
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TimeoutException($"No answer from {SessionAddress.Format(host, port)} within {timeout.TotalSeconds:0} s.");
        }
    }
}
