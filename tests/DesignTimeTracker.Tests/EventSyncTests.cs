/*
 * Tests the sync worker end to end through the real host: an HttpListener on a free loopback port
 * plays the central server, the buffer is seeded with two events, and each test answers the
 * worker's posts with a chosen status. The one-second flush interval keeps the waits short, and
 * AnswerNextBatch gives up after ten seconds.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DesignTimeTracker.Contracts.Messages;
using DesignTimeTracker.Service;
using DesignTimeTracker.Service.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace DesignTimeTracker.Tests;

public class EventSyncTests
{
    /// <summary>
    /// Opens a listener on a free loopback port and builds the service's host pointed at it, with
    /// two pending events and a one-second flush interval.
    /// </summary>
    private static (IHost Host, HttpListener Server) StartWithTwoPendingEvents(params string[] args)
    {
        PipeServiceTests.DeleteBuffer();
        // Port 0 lets the OS choose a free port, which is read back and released so HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();

        // Command-line values override appsettings.json, and extra args such as the enrollment
        // token come last, so they win over the defaults here.
        var host = Program.BuildHost([$"--Server:Url={url}", "--Server:FlushIntervalSeconds=1", .. args]);
        var buffer = host.Services.GetRequiredService<LocalBuffer>();
        // Type 1 is a plain cast because only AccumulatedTimeUpdate (6) has a name.
        buffer.InsertEvent(7, "alice", PipeServiceTests.Event("housing", (TrackingEventType)1, 0));
        buffer.InsertEvent(7, "alice", PipeServiceTests.Event("shaft", TrackingEventType.AccumulatedTimeUpdate, 25));
        return (host, server);
    }

    private static async Task<(HttpListenerRequest Request, List<BufferedEventRecord> Batch)> AnswerNextBatch(HttpListener server, int status)
    {
        var context = await server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // JsonSerializerOptions.Web matches the camelCase names that JsonContent.Create writes by
        // default.
        var batch = await JsonSerializer.DeserializeAsync<List<BufferedEventRecord>>(context.Request.InputStream, JsonSerializerOptions.Web);
        context.Response.StatusCode = status;
        // Closing the response sends the status; until then the worker's SendAsync keeps waiting.
        context.Response.Close();
        return (context.Request, batch!);
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a long, hence the cast.
    /// </summary>
    private static long PendingCount() => (long)PipeServiceTests.Scalar("SELECT COUNT(*) FROM buffered_events WHERE synced = 0")!;

    [Fact]
    public async Task PendingEventsGoToTheServerInOneBatchAndAreMarkedSynced()
    {
        var (host, server) = StartWithTwoPendingEvents("--Server:EnrollmentToken=token-1");
        using (host)
        using (server)
        {
            await host.StartAsync();
            var (request, batch) = await AnswerNextBatch(server, 200);

            Assert.Equal(("POST", "/api/events/batch"), (request.HttpMethod, request.Url!.AbsolutePath));
            Assert.Equal("token-1", request.Headers["X-Enrollment-Token"]);
            Assert.Equal(["housing", "shaft"], batch.Select(e => e.DocumentName));
            // Session 7 and "alice" come from InsertEvent's arguments, while type 6 and 25 seconds
            // come from the second seeded message.
            Assert.Equal((7, "alice", "NX", "PumpA", 6, 25.0),
                (batch[1].SessionId, batch[1].UserName, batch[1].Provider, batch[1].ProjectName, batch[1].EventType, batch[1].AccumulatedSeconds));
            // Rows are marked synced only after the worker reads the response, so the test polls
            // instead of checking at once.
            await PipeServiceTests.WaitUntil(() => PendingCount() == 0);
            await host.StopAsync();
        }
    }

    [Fact]
    public async Task ServerErrorLeavesEventsPendingForTheNextFlush()
    {
        var (host, server) = StartWithTwoPendingEvents();
        using (host)
        using (server)
        {
            await host.StartAsync();
            // Two 500 answers in a row: the first flush gives up, and the next tick is expected to
            // post the very same rows, compared by Id.
            var (request, first) = await AnswerNextBatch(server, 500);
            var (_, second) = await AnswerNextBatch(server, 500);
            // Stopping first means no further flush can change the pending count while it is read.
            await host.StopAsync();

            // Without the token argument the test expects the header to be left out entirely.
            Assert.Null(request.Headers["X-Enrollment-Token"]);
            Assert.Equal(first.Select(e => e.Id), second.Select(e => e.Id));
            Assert.Equal(2, PendingCount());
        }
    }
}
