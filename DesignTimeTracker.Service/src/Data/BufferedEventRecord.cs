namespace DesignTimeTracker.Service.Data;

/// <summary>
/// Immutable record representing a buffered design event loaded from the database.
/// </summary>
public record BufferedEventRecord(
    long Id,
    DateTime ReceivedAt,
    int SessionId,
    string UserName,
    string Provider,
    string ProjectName,
    string DocumentName,
    string FilePath,
    string ParentFile,
    int EventType,
    DateTime EventTimestamp,
    double AccumulatedSeconds);
