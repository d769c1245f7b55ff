/*
 * Runs real servers and clients on loopback. StartClient joins a MemoryDocument to a server as
 * seeder or adopter. Until waits for a condition and is given the clients that condition depends
 * on. The tests then edit documents, chat, call, drop connections, probe, listen for beacons and
 * restart a server from a saved state file.
 */
using System.Net;
using BravaVex.Core.Client;
using BravaVex.Core.Discovery;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using static BravaVex.Core.Tests.Session;

namespace BravaVex.Core.Tests;

/// <summary>The library's jobs, each the way a shell drives them: a server, clients on loopback.</summary>
public class SessionTests
{
    [Fact]
    public void HostJoinSyncChatCallAndLeave()
    {
        using var server = StartServer();
        var hostDoc = new MemoryDocument();
        var layer = hostDoc.Put(RecordKind.Layer, "Walls");
        var point = hostDoc.Put(RecordKind.Object, "point 1,2,3", layer);
        using var host = StartClient(server, hostDoc, JoinMode.Seed, "Ann");
        // The host seeds the session, so the server must hold both records before the joiner
        // adopts them.
        Until(() => host.Status == SyncStatus.Live && server.RecordCount == 2, host);

        var joinDoc = new MemoryDocument();
        using var joiner = StartClient(server, joinDoc, JoinMode.Adopt, "Bob");
        Until(() => joiner.Status == SyncStatus.Live && joinDoc.Records.Count == 2, host, joiner);
        Assert.Equal("point 1,2,3", joinDoc.Text(point));
        // Users lists only the other members, so the host sees just Bob.
        Until(() => host.Users.Count == 1, host, joiner);
        Assert.Equal("Bob", host.Users.Single().Info.Name);

        // An edit each way.
        joinDoc.Records[point] = new LocalRecord(Wire.Utf8.GetBytes("point 4,5,6"), [layer]);
        // After the record changes in the document, MarkDirty flags the key for the client to
        // propose.
        joiner.MarkDirty(point);
        Until(() => hostDoc.Text(point) == "point 4,5,6", host, joiner);
        var line = hostDoc.Put(RecordKind.Object, "line", layer);
        host.MarkDirty(line);
        Until(() => joinDoc.Text(line) == "line", host, joiner);

        Assert.True(host.SendChat("hello"));
        Until(() => joiner.Chat.Any(c => c.Text == "hello" && c.Name == "Ann"), host, joiner);

        // JoinCall returns null on success. The wait then needs both clients in the call and the
        // host heard as speaking at the joiner.
        Assert.Null(host.JoinCall(new ToneDevice()));
        Assert.Null(joiner.JoinCall(new ToneDevice()));
        Until(() => joiner.CallMembers.Count == 2 && joiner.IsSpeaking(host.ClientId), host, joiner);

        joiner.Stop();
        Until(() => host.Users.Count == 0, host);
        // Stopping the joiner removes Bob from the host's users and leaves the joiner Ended rather
        // than Reconnecting.
        Assert.Equal(SyncStatus.Ended, joiner.Status);
    }

    [Fact]
    public void ReconnectAfterADropKeepsLocalEdits()
    {
        using var server = StartServer();
        var doc = new MemoryDocument();
        var layer = doc.Put(RecordKind.Layer, "Default");
        using var client = StartClient(server, doc, JoinMode.Seed, "Ann");
        Until(() => client.Status == SyncStatus.Live && server.RecordCount == 1, client);

        client.DropConnection();
        Until(() => client.Status == SyncStatus.Reconnecting, client);
        // Made and marked while the connection is down. On reconnect the client proposes it,
        // taking the server to two records with this payload.
        var made = doc.Put(RecordKind.Object, "made offline", layer);
        client.MarkDirty(made);
        Until(() => client.Status == SyncStatus.Live && server.RecordCount == 2, client);
        Assert.Equal("made offline", Wire.Utf8.GetString(server.CopyLiveRecords().Single(c => c.Key == made).Payload));
    }

    [Fact]
    public async Task ProbeTellsTheSessionWithoutJoining()
    {
        using var server = StartServer();
        using var peer = new RawPeer(server);
        peer.Propose(new Change { Key = new RecordKey(RecordKind.Layer, Guid.NewGuid()), Payload = [1], ClientOpId = 1 });
        peer.Next<ChangesMessage>();

        var reply = await SessionProbe.QueryAsync("127.0.0.1", server.Port, TimeSpan.FromSeconds(5));
        // The probe reports the one proposed record, the session name and the session id without
        // joining: MemberCount stays at 1, the RawPeer.
        Assert.Equal(("Test", 1, server.SessionId), (reply.SessionName, reply.RecordCount, reply.SessionId));
        Assert.Equal("Raw", reply.Users.Single().Name);
        Assert.Equal(1, server.MemberCount);
    }

    [Fact]
    public void BeaconIsHeardOnLoopback()
    {
        var id = Guid.NewGuid();
        using var listener = new BeaconListener(17977);
        listener.Start();
        // Problem stays null when the listener started on port 17977 without error.
        Assert.Null(listener.Problem);
        using var broadcaster = new BeaconBroadcaster(() => BeaconFormat.Encode(id, "Friday", "box", 7878, 2), 17977, [IPAddress.Loopback]);
        broadcaster.Start();

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (listener.Sessions.Count == 0 && DateTime.UtcNow < deadline) Thread.Sleep(50);
        var heard = Assert.Single(listener.Sessions);
        Assert.Equal((id, "Friday", "box", "127.0.0.1", 7878, 2),
            (heard.SessionId, heard.SessionName, heard.HostMachine, heard.Address, heard.Port, heard.MemberCount));
    }

    [Fact]
    public void StatePathSavesOnStopAndRestoresOnStart()
    {
        // A fresh file name per run, deleted in finally whether the test passes or fails.
        var path = Path.Combine(Path.GetTempPath(), $"bravavex-{Guid.NewGuid():N}.session");
        try
        {
            var layer = new RecordKey(RecordKind.Layer, Guid.NewGuid());
            var point = new RecordKey(RecordKind.Object, Guid.NewGuid());
            Guid sessionId;
            using (var first = StartServer(path))
            {
                sessionId = first.SessionId;
                using var peer = new RawPeer(first);
                // The point is proposed ahead of the layer it refers to, yet the restored server
                // lists the layer first.
                peer.Propose(new Change { Key = point, Payload = [2], Refs = [layer], ClientOpId = 2 },
                             new Change { Key = layer, Payload = [1], ClientOpId = 1 });
                peer.Next<ChangesMessage>();
            }

            // Disposing the first server at the end of its block saves the state file. The second
            // server loads it and keeps the same session id.
            using var second = StartServer(path);
            Assert.Equal(sessionId, second.SessionId);
            Assert.Equal([layer, point], second.CopyLiveRecords().Select(c => c.Key));
        }
        finally { File.Delete(path); }
    }
}
