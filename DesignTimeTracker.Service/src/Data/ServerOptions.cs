namespace DesignTimeTracker.Service.Data;

/// <summary>
/// Settings for the central tracking server.
/// Configured via appsettings.json.
/// </summary>
public class ServerOptions
{
    /// <summary>
    /// Base address of the central server that receives event batches.
    /// </summary>
    public string Url { get; set; } = "http://localhost:5000";
    /// <summary>
    /// Seconds between flushes of pending events.
    /// </summary>
    public int FlushIntervalSeconds { get; set; } = 60;
    /// <summary>
    /// Passed as the row limit when reading pending events.
    /// </summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// Optional enrollment token for agent authentication.
    /// </summary>
    public string? EnrollmentToken { get; set; }
}
