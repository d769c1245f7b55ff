/*
 * Test helpers for the core sync library. MemoryDocument is an in-memory document adapter that
 * counts Apply calls, can refuse a change, and can fail reads of one key. ToneDevice is a voice
 * device that feeds a fixed tone and drains the mixer's output every frame. Session starts a
 * loopback server and clients, and ticks clients until a condition holds. RawPeer sends its hello
 * by hand and queues every message it receives, so a test can wait for one of a given type.
 * Servers bind to port 0, so clients must read server.Port after Start to find the port the system
 * chose.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BravaVex.Core.Client;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using BravaVex.Core.Server;
using BravaVex.Core.Voice;

namespace BravaVex.Core.Tests;

/// <summary>A document that is a dictionary of records.</summary>
sealed class MemoryDocument : IDocumentAdapter
{
    /// <summary>
    /// Records are keyed by record key, and Read returns null for a key that is absent here; the !
    /// only quiets the nullable warning.
    /// </summary>
    public readonly Dictionary<RecordKey, LocalRecord> Records = new();
    /// <summary>When set, answers Apply before the record is written (a non-Applied answer writes nothing).</summary>
    public Func<Change, ApplyResult>? Answer;
    /// <summary>
    /// Applies counts every call to Apply, including the ones Answer refuses, so a test can tell a
    /// refused change from one that never arrived.
    /// </summary>
    public int Applies;
    /// <summary>A record whose reading throws, as a document busy elsewhere does.</summary>
    public RecordKey? Unreadable;

    /// <summary>
    /// Reading the Unreadable key throws IOException before the dictionary is consulted, whether or
    /// not the key holds a record.
    /// </summary>
    public LocalRecord Read(RecordKey key) => key == Unreadable ? throw new IOException("busy") : Records.GetValueOrDefault(key)!;
    public IReadOnlyList<RecordKey> EnumerateKeys() => Records.Keys.ToList();
    public void BeginApply() { }
    public void EndApply() { }

    public ApplyResult Apply(Change change)
    {
        Applies++;
        // With no Answer set, every change counts as Applied and is written.
        var answer = Answer?.Invoke(change) ?? ApplyResult.Applied;
        if (answer != ApplyResult.Applied) return answer;
        // Removing an absent key does nothing, so a tombstone for an unknown record still answers
        // Applied.
        if (change.Deleted) Records.Remove(change.Key);
        else Records[change.Key] = new LocalRecord(change.Payload, change.Refs);
        return answer;
    }

    public RecordKey Put(RecordKind kind, string text, params RecordKey[] refs)
    {
        // Each Put makes a new random id, so it always adds a record and never overwrites one.
        var key = new RecordKey(kind, Guid.NewGuid());
        Records[key] = new LocalRecord(Wire.Utf8.GetBytes(text), refs);
        return key;
    }

    /// <summary>
    /// An absent key reads as "(none)", so an assertion can compare text without a null check.
    /// </summary>
    public string Text(RecordKey key) => Records.TryGetValue(key, out var r) ? Wire.Utf8.GetString(r.Payload) : "(none)";
}

/// <summary>A microphone that says a loud tone and a speaker that plays what the mixer gives, 20 ms at a time.</summary>
sealed class ToneDevice : IVoiceDevice
{
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Handlers added to these events are dropped, so this device never raises Notice or Failed.
    /// </summary>
    public event Action<string>? Notice { add { } remove { } }
    public event Action<string>? Failed { add { } remove { } }

    /// <summary>
    /// The loop runs on the thread pool until Dispose cancels it. Every frame, captured gets the
    /// same tone array and render gets the same reused output buffer.
    /// </summary>
    public void Start(Action<short[]> captured, Action<short[]> render) => Task.Run(async () =>
    {
        // A sine of amplitude 8000, stepping 0.1 radians per sample over one frame, so the
        // microphone always reads as loud.
        var tone = Enumerable.Range(0, VoiceFormat.FrameSamples).Select(i => (short)(8000 * Math.Sin(i * 0.1))).ToArray();
        var output = new short[VoiceFormat.FrameSamples];
        while (!_stop.IsCancellationRequested)
        {
            captured(tone);
            render(output);
            // Waiting a fixed FrameMs after the callbacks, rather than until the next frame
            // boundary, makes frames arrive slightly slower than real time.
            await Task.Delay(VoiceFormat.FrameMs);
        }
    });

    public void Dispose() => _stop.Cancel();
}

static class Session
{
    public static SessionServer StartServer(string? statePath = null, string? requiredAppVersion = null)
    {
        // Port 0 lets the system pick a free port. A null statePath or requiredAppVersion is
        // passed through as-is, with ! only silencing the warning.
        var server = new SessionServer(new SessionServerOptions
        {
            SessionName = "Test", Port = 0, BindAddress = IPAddress.Loopback,
            StatePath = statePath!, RequiredAppVersion = requiredAppVersion!,
        });
        server.Start();
        return server;
    }

    public static SyncClient StartClient(SessionServer server, IDocumentAdapter doc, JoinMode mode, string name)
    {
        // The server must already be started, because server.Port is read here to reach it on
        // loopback.
        var client = new SyncClient(new SyncClientOptions { Host = "127.0.0.1", Port = server.Port, UserName = name, Mode = mode }, doc);
        client.Start();
        return client;
    }

    /// <summary>Ticks the clients, as the shell's timer does, until the condition holds.</summary>
    public static void Until(Func<bool> done, params SyncClient[] clients)
    {
        // A 15-second deadline, so a session that never converges fails the test instead of
        // hanging it.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The session didn't get there in time.");
            // Each client is told 50 ms passed on every pass, whatever the real time was, and the
            // loop then sleeps 10 ms before checking again.
            foreach (var client in clients) client.Tick(TimeSpan.FromMilliseconds(50));
            Thread.Sleep(10);
        }
    }
}

/// <summary>A peer speaking the protocol by hand, to see exactly what the server answers.</summary>
sealed class RawPeer : IDisposable
{
    /// <summary>
    /// Filled from the connection's receive callback and drained by Next, so messages queue up
    /// between calls.
    /// </summary>
    readonly BlockingCollection<Message> _inbox = new();
    public readonly Guid Id = Guid.NewGuid();
    public readonly FramedConnection Connection;

    public RawPeer(SessionServer server, string name = "Raw", int protocol = 2, string appVersion = "")
    {
        var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, server.Port);
        Connection = new FramedConnection(tcp);
        // The handler is attached before Start, so nothing the server sends in reply to the hello
        // is lost.
        Connection.MessageReceived += (_, m) => _inbox.Add(m);
        Connection.Start();
        // The protocol version and app version are parameters, so a test can offer values the
        // server should reject.
        Connection.Send(new HelloMessage(protocol, Id, name, 0, "box", appVersion));
    }

    public T Next<T>(Func<T, bool>? where = null) where T : Message
    {
        // Messages of another type, or ones the filter rejects, are discarded. The 5-second wait
        // restarts with each message taken, so a steady stream of unwanted messages can keep Next
        // waiting longer than that.
        while (_inbox.TryTake(out var message, 5000))
            if (message is T wanted && (where is null || where(wanted))) return wanted;
        throw new TimeoutException($"No {typeof(T).Name} came.");
    }

    public void Propose(params Change[] changes) => Connection.Send(new ProposeMessage(changes));

    public void Dispose() => Connection.Close();
}
