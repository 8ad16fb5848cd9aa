// Stand-in for the central tracking server, which can't be had here. It takes the event batches
// that the service's EventSyncWorker posts, prints each event and answers success with the count.
// Listens on http://localhost:5000 (ServerOptions' default Url) unless --urls says otherwise.

var app = WebApplication.Create(args);

app.MapPost("/api/events/batch", (List<ReceivedEvent> events, HttpRequest request) =>
{
    var token = request.Headers["X-Enrollment-Token"].ToString();
    Console.WriteLine($"Batch of {events.Count} events, enrollment token: {(token.Length > 0 ? "yes" : "no")}");
    foreach (var e in events)
    {
        Console.WriteLine($"  {e.UserName} {e.Provider} {e.ProjectName} {e.DocumentName} type {e.EventType} {e.AccumulatedSeconds}s");
    }

    return Results.Ok(new { received = events.Count });
});

app.Run();

record ReceivedEvent(string UserName, string Provider, string? ProjectName, string DocumentName, int EventType, double AccumulatedSeconds);
