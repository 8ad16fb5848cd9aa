/*
 * Wires the Windows service together: options bound from the "Server" and "Update" sections, one
 * LocalBuffer shared by the pipe server and the sync worker, and two hosted loops, one accepting
 * agent pipes and one pushing buffered events over HTTP. BuildHost is kept apart from Main so
 * tests can build the same host with their own command-line overrides.
 */
using DesignTimeTracker.Service.Data;
using DesignTimeTracker.Service.Ipc;
using DesignTimeTracker.Service.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DesignTimeTracker.Service;

public static class Program
{
    public static async Task Main(string[] args)
    {
        using var host = BuildHost(args);
        await host.RunAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the service's host, with settings from appsettings.json beside the program, and
    /// opens the SQLite buffer once.
    /// </summary>
    public static IHost BuildHost(string[] args)
    {
        // The content root is the program's folder, so appsettings.json is found there even when a
        // Windows service starts in the system folder.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.AddWindowsService(options => options.ServiceName = "DesignTimeTracker");
        builder.Services.Configure<ServerOptions>(builder.Configuration.GetSection("Server"));
        builder.Services.Configure<UpdateOptions>(builder.Configuration.GetSection("Update"));
        builder.Services.AddSingleton<LocalBuffer>();
        builder.Services.AddSingleton<PipeServer>();
        builder.Services.AddHostedService<PipeWorker>();
        builder.Services.AddSingleton<HttpClient>();
        builder.Services.AddHostedService<EventSyncWorker>();

        var host = builder.Build();
        // Initialize runs after Build but before the host starts, so the buffer is ready before
        // either hosted loop can use it.
        host.Services.GetRequiredService<LocalBuffer>().Initialize();
        return host;
    }
}
