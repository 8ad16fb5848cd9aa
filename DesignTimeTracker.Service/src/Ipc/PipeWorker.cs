using Microsoft.Extensions.Hosting;

namespace DesignTimeTracker.Service.Ipc;

/// <summary>
/// Runs the pipe server's accept loop until the host stops.
/// </summary>
public sealed class PipeWorker : BackgroundService
{
    private readonly PipeServer _pipeServer;

    public PipeWorker(PipeServer pipeServer)
    {
        _pipeServer = pipeServer;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => _pipeServer.AcceptLoopAsync(stoppingToken);
}
