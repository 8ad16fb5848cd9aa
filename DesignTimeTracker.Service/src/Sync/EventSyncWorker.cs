/*
 * Drains the pending rows of the shared LocalBuffer to the central server on a timer: each tick
 * posts batches until none are left or one fails, then purges old synced rows. Rows are marked
 * synced only after a success status, so a failed post or an exception leaves the same rows for
 * the next tick.
 */
using System.Net.Http.Json;
using DesignTimeTracker.Service.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DesignTimeTracker.Service.Sync;

/// <summary>
/// Every FlushIntervalSeconds sends the pending events to the central server in batches of
/// BatchSize and marks them synced once the server has taken them.
/// </summary>
public sealed class EventSyncWorker : BackgroundService
{
    private readonly LocalBuffer _buffer;
    private readonly HttpClient _httpClient;
    private readonly ServerOptions _options;
    private readonly ILogger<EventSyncWorker> _logger;

    public EventSyncWorker(LocalBuffer buffer, HttpClient httpClient, IOptions<ServerOptions> options, ILogger<EventSyncWorker> logger)
    {
        _buffer = buffer;
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer waits a full interval before its first tick, so the first flush comes
        // FlushIntervalSeconds after start; a zero interval makes the constructor throw.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_options.FlushIntervalSeconds));
        // When stoppingToken fires, WaitForNextTickAsync throws OperationCanceledException, which
        // ends ExecuteAsync.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            await FlushAsync(stoppingToken).ConfigureAwait(false);
            _buffer.PurgeOldSyncedEvents();
        }
    }

    private async Task FlushAsync(CancellationToken ct)
    {
        // Failures are logged and swallowed so the timer loop keeps running; an exception thrown
        // once ct is cancelled is not caught and ends the worker instead of being logged as a
        // failed send.
        try
        {
            List<BufferedEventRecord> batch;
            // Pending rows are read again on each pass, so marking a batch synced is what moves
            // the loop on; it ends when the buffer returns an empty list.
            while ((batch = _buffer.GetPendingEvents(_options.BatchSize)).Count > 0)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{_options.Url.TrimEnd('/')}/api/events/batch")
                {
                    Content = JsonContent.Create(batch),
                };
                if (!string.IsNullOrEmpty(_options.EnrollmentToken))
                    request.Headers.Add("X-Enrollment-Token", _options.EnrollmentToken);

                using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Server answered {Status}; {Count} events stay pending", (int)response.StatusCode, batch.Count);
                    // Returning rather than continuing stops at the first rejected batch, so any
                    // later batches also wait for the next tick.
                    return;
                }

                _buffer.MarkEventsSynced(batch.Select(e => e.Id).ToList());
                _logger.LogInformation("Sent {Count} events to {Url}", batch.Count, _options.Url);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Could not send events to {Url}; they stay pending", _options.Url);
        }
    }
}
