namespace DesignTimeTracker.Contracts.Messages;

/// <summary>
/// Kind of a tracking event; LocalBuffer's SQL relies on AccumulatedTimeUpdate being 6.
/// </summary>
public enum TrackingEventType
{
    AccumulatedTimeUpdate = 6,
}

/// <summary>
/// Sent by an agent once, when it connects to the pipe.
/// </summary>
public class AgentRegistrationMessage
{
    public int SessionId { get; set; }
    public string UserName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string AgentVersion { get; set; } = "";
}

/// <summary>
/// A design event reported by an agent for one document.
/// </summary>
public class TrackingEventMessage
{
    public string Provider { get; set; } = "";
    public string? ProjectName { get; set; }
    public string DocumentName { get; set; } = "";
    public string? FilePath { get; set; }
    public string? ParentFileName { get; set; }
    public TrackingEventType EventType { get; set; }
    /// <summary>Unix milliseconds.</summary>
    public long TimestampUtc { get; set; }
    public double AccumulatedSeconds { get; set; }
}

/// <summary>
/// Sent by an agent periodically to show it is alive.
/// </summary>
public class HeartbeatMessage
{
}
