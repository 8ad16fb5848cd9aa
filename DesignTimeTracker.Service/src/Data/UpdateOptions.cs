namespace DesignTimeTracker.Service.Data;

/// <summary>
/// Automatic update settings read from configuration.
/// </summary>
public class UpdateOptions
{
    /// <summary>Whether automatic updates are enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How often to check for updates (hours). Default: 6.</summary>
    public int CheckIntervalHours { get; set; } = 6;
}
