/*
 * Tests the pipe side of the service against the real buffer file: one test connects as an agent
 * over the named pipe and checks what lands in SQLite, the other drives LocalBuffer directly.
 * DeleteBuffer, WaitUntil, Event and Scalar are internal so the other test classes reuse them for
 * their own setup and checks.
 */
using System.IO.Pipes;
using DesignTimeTracker.Contracts.Messages;
using DesignTimeTracker.Contracts.Serialization;
using DesignTimeTracker.Service;
using DesignTimeTracker.Service.Data;
using DesignTimeTracker.Service.Ipc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

// The buffer file, the pipe name and the NX snapshot file are fixed paths shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesignTimeTracker.Tests;

public class PipeServiceTests
{
    private static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DesignTimeTracker", "buffer.db");

    /// <summary>Starts a test on an empty buffer file, whatever earlier runs left.</summary>
    internal static void DeleteBuffer()
    {
        // Pooled connections keep the SQLite file open, so pools are cleared first; otherwise
        // File.Delete can fail on Windows while a handle is still held.
        SqliteConnection.ClearAllPools();
        if (File.Exists(DbPath))
            File.Delete(DbPath);
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then checks once more so a timeout
        // fails the test.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Every event carries the same provider, project, path folder and timestamp; only document,
    /// type and seconds vary.
    /// </summary>
    internal static TrackingEventMessage Event(string document, TrackingEventType type, double seconds) => new()
    {
        Provider = "NX",
        ProjectName = "PumpA",
        DocumentName = document,
        FilePath = $"/work/PumpA/{document}.prt",
        EventType = type,
        TimestampUtc = 1_700_000_000_000,
        AccumulatedSeconds = seconds,
    };

    internal static object? Scalar(string sql)
    {
        // A new connection per query reads what the service wrote without sharing the service's
        // connection.
        using var connection = new SqliteConnection($"Data Source={DbPath}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    [Fact]
    public async Task AgentMessagesOverThePipeLandInTheBuffer()
    {
        DeleteBuffer();
        using var host = Program.BuildHost([]);
        await host.StartAsync();
        var buffer = host.Services.GetRequiredService<LocalBuffer>();
        var pipeServer = host.Services.GetRequiredService<PipeServer>();

        using (var agent = new NamedPipeClientStream(".", "DesignTimeTracker", PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            // ConnectAsync waits up to 5000 ms for a server pipe instance.
            await agent.ConnectAsync(5000);
            // Registration goes first; the events after it are expected to carry its SessionId 7
            // and UserName alice.
            await IpcSerializer.WriteAsync(agent, new AgentRegistrationMessage { SessionId = 7, UserName = "alice", MachineName = "ws1", AgentVersion = "1.0" }, default);
            await IpcSerializer.WriteAsync(agent, Event("housing", (TrackingEventType)1, 0), default);
            await IpcSerializer.WriteAsync(agent, Event("shaft", (TrackingEventType)1, 0), default);
            // Two accumulated updates for housing: the test expects a single pending row for them
            // holding the later 25 seconds, while both type-1 events stay as separate rows.
            await IpcSerializer.WriteAsync(agent, Event("housing", TrackingEventType.AccumulatedTimeUpdate, 10), default);
            await IpcSerializer.WriteAsync(agent, Event("housing", TrackingEventType.AccumulatedTimeUpdate, 25), default);
            await IpcSerializer.WriteAsync(agent, new HeartbeatMessage(), default);
            // The heartbeat is sent last, so once last_heartbeat appears the test takes the
            // earlier messages on this pipe as handled.
            await WaitUntil(() => Scalar("SELECT last_heartbeat FROM agent_sessions") is string);

            Assert.True(pipeServer.GetAgentHeartbeats().ContainsKey(7));
            Assert.Equal("alice", buffer.GetActiveUserName());
            var events = buffer.GetPendingEvents(100);
            Assert.Equal(["housing", "shaft", "housing"], events.Select(e => e.DocumentName));
            Assert.Equal([1, 1, 6], events.Select(e => e.EventType));
            Assert.Equal(25, events[2].AccumulatedSeconds);
            Assert.All(events, e => Assert.Equal((7, "alice", "NX", "PumpA"), (e.SessionId, e.UserName, e.Provider, e.ProjectName)));
            // The stored time is compared with TimestampUtc converted from Unix milliseconds;
            // ToUniversalTime covers a value read back as local time.
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000).UtcDateTime, events[0].EventTimestamp.ToUniversalTime());
        }

        // Leaving the using block closes the pipe; the server is then expected to drop the agent,
        // clear the active user and set disconnected_at.
        await WaitUntil(() => pipeServer.GetAgentHeartbeats().Count == 0);
        Assert.Null(buffer.GetActiveUserName());
        Assert.IsType<string>(Scalar("SELECT disconnected_at FROM agent_sessions"));
        await host.StopAsync();
    }

    [Fact]
    public void SyncedAccumulatedRowStaysWhenANewOneComes()
    {
        DeleteBuffer();
        using var buffer = new LocalBuffer(NullLogger<LocalBuffer>.Instance);
        buffer.Initialize();
        // The first update is marked synced before a second one for the same document arrives, so
        // that row must stay and a new pending row is added, two rows in all.
        buffer.InsertEvent(7, "alice", Event("housing", TrackingEventType.AccumulatedTimeUpdate, 10));
        buffer.MarkEventsSynced([buffer.GetPendingEvents(10)[0].Id]);

        buffer.InsertEvent(7, "alice", Event("housing", TrackingEventType.AccumulatedTimeUpdate, 25));

        Assert.Equal(25, Assert.Single(buffer.GetPendingEvents(10)).AccumulatedSeconds);
        Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM buffered_events"));
    }
}
