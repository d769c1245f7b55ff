using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using Rhino.PlugIns;
using BravaVex.Core.Voice;

namespace BravaVex.Calls;

/// <summary>
/// Voice on Rhino for Mac, through BravaVexVoice.app.
///
/// The helper runs the microphone and the speakers in a process of its own. This end starts it,
/// takes the microphone's frames from it over a loopback socket, and hands back what the others say.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacVoiceDevice : IVoiceDevice
{
    /// <summary>
    /// Frame kinds: a 1-byte kind, then a 4-byte little-endian length, then the data.
    /// </summary>
    private const byte Hello = 1, Audio = 2, Status = 3;
    /// <summary>
    /// 960 samples of 16-bit mono, 2 bytes each, make 1920 bytes.
    /// </summary>
    private const int FrameBytes = 1920;
    private readonly object _gate = new();
    private TcpListener? _listener;
    private Socket? _socket;
    private volatile bool _disposed;
    private int _helperId;

    public event Action<string>? Notice;
    public event Action<string>? Failed;

    public void Start(Action<short[]> captured, Action<short[]> render)
    {
        var app = HelperApp();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // A backlog of 1 and port 0: the system picks a free port, which is passed to the helper.
        listener.Start(1);                          // loopback, and only this plug-in's helper
        _listener = listener;

        var thread = new Thread(() => Run(app, listener, captured, render))
        {
            IsBackground = true,
            Name = "BravaVex call sound",
        };
        thread.Start();
    }

    /// <summary>
    /// Starts the helper, checks that it is the one that answers, and then trades one frame for one
    /// frame until the device is disposed. The loop stops with the socket, at the next read.
    /// </summary>
    private void Run(string app, TcpListener listener, Action<short[]> captured, Action<short[]> render)
    {
        string? reason = null;
        try
        {
            // A fresh random token each call; only a process that was given it on its command line
            // can echo it back in its hello.
            var token = Guid.NewGuid().ToString("N");
            Open(app, ((IPEndPoint)listener.LocalEndpoint).Port, token);

            Socket socket;
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                try
                {
                    socket = listener.AcceptSocketAsync(timeout.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException("BravaVexVoice.app opened but didn't answer.");
                }
            }
            // One connection is all that is wanted, so the listener stops once it has accepted.
            listener.Stop();
            socket.NoDelay = true;
            lock (_gate)
            {
                // Dispose may have run while we waited; without this check the socket would be
                // kept and never closed.
                if (_disposed) { socket.Dispose(); return; }
                _socket = socket;
            }

            using var stream = new NetworkStream(socket, ownsSocket: true);
            // The hello is "<token> <process id>"; anything else ends the call.
            var (kind, data) = ReadFrame(stream);
            var hello = Encoding.UTF8.GetString(data).Split(' ');
            if (kind != Hello || hello.Length != 2 || hello[0] != token)
                throw new InvalidDataException("Something other than BravaVexVoice.app answered.");
            // A bad id leaves _helperId at 0, and Dispose then doesn't try to end the helper.
            int.TryParse(hello[1], NumberStyles.None, CultureInfo.InvariantCulture, out _helperId);

            var frame = new short[VoiceFormat.FrameSamples];           // what the microphone produced
            var incoming = new short[VoiceFormat.FrameSamples];        // what the others say, mixed
            var reply = new byte[5 + FrameBytes];
            reply[0] = Audio;
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(1), FrameBytes);

            // Paced by the helper: one reply is written for each microphone frame, so playback
            // runs at the microphone's rate.
            while (!_disposed)
            {
                (kind, data) = ReadFrame(stream);
                // Audio frames of any other size are ignored, with no reply.
                if (kind == Audio && data.Length == FrameBytes)
                {
                    for (var i = 0; i < frame.Length; i++)
                        frame[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(2 * i));

                    captured(frame);
                    // Mixed only after the frame is captured; the reply carries what the others
                    // said up to now.
                    render(incoming);

                    for (var i = 0; i < incoming.Length; i++)
                        BinaryPrimitives.WriteInt16LittleEndian(reply.AsSpan(5 + 2 * i), incoming[i]);
                    stream.Write(reply);
                }
                else if (kind == Status)
                {
                    // What the helper runs with. A problem it reports is kept as the reason, should
                    // the call then fail.
                    reason = OnStatus(Encoding.UTF8.GetString(data)) ?? reason;
                }
            }
        }
        catch (Exception e) when (!_disposed)
        {
            // If the helper said what was broken, that report is the useful one; the stream then
            // closes, and seeing the socket closed is the effect of it, not the cause.
            Failed?.Invoke(reason ?? (e is EndOfStreamException or IOException
                ? "BravaVexVoice.app stopped."
                : e.Message));
        }
        catch (Exception)
        {
            // Disposed: the socket was closed on purpose.
        }
    }

    /// <summary>
    /// Starts the helper with <c>open</c>, passing the port to connect to and the token it answers
    /// with as its arguments.
    /// </summary>
    private static void Open(string app, int port, string token)
    {
        var open = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false,
            // -g: don't bring it to the front; -n: a new instance each time.
            RedirectStandardError = true, RedirectStandardOutput = true };
        // Fixed argv: app paths can contain spaces.
        foreach (var argument in new[] { "-g", "-n", app, "--args", "--port", port.ToString(CultureInfo.InvariantCulture), "--token", token })
            open.ArgumentList.Add(argument);
        using var process = Process.Start(open) ?? throw new InvalidOperationException("Couldn't run open.");
        // Stderr is read before waiting; a full pipe would block open and the wait would time out.
        // Stdout is redirected but never read.
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(15_000))
            throw new TimeoutException("BravaVexVoice.app didn't open.");
        if (process.ExitCode != 0)
            throw new InvalidOperationException("BravaVexVoice.app didn't open: " + error.Result.Trim());
    }

    /// <summary>What the helper reported. Returns the problem to give if the call fails, or null for what isn't one.</summary>
    private string? OnStatus(string status)
    {
        switch (status)
        {
            case "mic":
            case "nomic-off":
                return null;
            case "mic-noecho":
                Notice?.Invoke(
                    "Echo cancelling didn't start on this Mac: wear headphones, or the others may hear themselves.");
                return null;
            case "nomic-denied":
                Notice?.Invoke(
                    "macOS hasn't let BravaVex Voice have the microphone, so the others can't hear you. "
                    + "Allow it in System Settings ▸ Privacy & Security ▸ Microphone, then join the call again.");
                return null;
            case "nomic-none":
                Notice?.Invoke("No microphone found: you can listen, not speak.");
                return null;
            default:
                // Unknown statuses count as problems too: one starting "error " is passed on
                // without that prefix.
                var problem = status.StartsWith("error ", StringComparison.Ordinal) ? status[6..] : status;
                Notice?.Invoke(problem);
                return problem;
        }
    }

    private static (byte Kind, byte[] Data) ReadFrame(Stream stream)
    {
        Span<byte> header = stackalloc byte[5];
        stream.ReadExactly(header);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header[1..]);
        // Caps a frame at 1 MiB, so a bad length can't allocate without bound.
        if (length < 0 || length > 1 << 20)
            throw new InvalidDataException($"BravaVexVoice.app sent a frame of {length} bytes.");
        var data = new byte[length];
        stream.ReadExactly(data);
        return (header[0], data);
    }

    /// <summary>
    /// The helper next to the plug-in, or, when that one can't be made runnable, a copy of it in
    /// this user's Application Support folder.
    /// </summary>
    private static string HelperApp()
    {
        var folder = PlugInFolder();
        var beside = Path.Combine(folder, "BravaVexVoice.app");
        // The copy is only used when the helper exists beside the plug-in but can't be made
        // runnable there.
        if (!File.Exists(ProgramOf(beside)))
            throw new FileNotFoundException(
                $"BravaVexVoice.app, which calls need on the Mac, isn't next to BravaVex.rhp ({folder}). "
                + "Install BravaVex again.");
        if (CanRun(ProgramOf(beside)))
            return beside;

        // The copy is made afresh each time, so it is always the one next to the plug-in.
        var runnable = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "BravaVex", "BravaVexVoice.app");
        // A stale copy is removed first, since File.Copy would throw on the files it left.
        if (Directory.Exists(runnable))
            Directory.Delete(runnable, recursive: true);
        CopyFolder(beside, runnable);
        if (!CanRun(ProgramOf(runnable)))
            throw new UnauthorizedAccessException(
                $"BravaVexVoice.app can't be run from {folder} or from {runnable}.");
        return runnable;
    }

    private static string ProgramOf(string app) => Path.Combine(app, "Contents", "MacOS", "BravaVexVoice");

    /// <summary>Whether the system will let this process run it, fixing the execute bit if it's
    /// simply off.</summary>
    private static bool CanRun(string program)
    {
        try
        {
            var mode = File.GetUnixFileMode(program);
            // Adds the execute bit for user, group and others; failing to change it means the
            // place isn't usable.
            if (!mode.HasFlag(UnixFileMode.UserExecute))
                File.SetUnixFileMode(program, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(from))
            CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    private static string PlugInFolder()
    {
        var assembly = typeof(MacVoiceDevice).Assembly.Location;
        if (string.IsNullOrEmpty(assembly))      // empty for an assembly loaded from bytes
            assembly = PlugIn.PathFromId(BravaVexPlugIn.Instance.Id);
        return Path.GetDirectoryName(assembly) ?? "";
    }

    public void Dispose()
    {
        Socket? socket;
        lock (_gate)
        {
            _disposed = true;
            socket = _socket;
            _socket = null;
        }
        try
        {
            _listener?.Stop();
            // Shutdown unblocks the read in Run on the other thread, which then takes the disposed
            // path and reports nothing.
            socket?.Shutdown(SocketShutdown.Both); // wakes our blocked read; closing may not
        }
        catch (Exception) { }
        // The listener is stopped too, so an accept still waiting ends with an error and no
        // failure is reported.
        socket?.Dispose();                         // the helper sees the closed stream, and quits

        // If the helper is still running two seconds later, end it, by its id, checking its name
        // in case the id now belongs to another process.
        var helper = _helperId;
        if (helper > 0)
            _ = System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
            {
                try
                {
                    using var process = System.Diagnostics.Process.GetProcessById(helper);
                    if (process.ProcessName.Contains("BravaVexVoice", StringComparison.Ordinal))
                        process.Kill();                    // it ignored the close of its stream
                }
                catch (Exception) { }                      // already gone
            }, System.Threading.Tasks.TaskScheduler.Default);
    }
}
