/*
 * Listens on a local named pipe for agent processes and passes what they send to LocalBuffer.
 * AcceptLoopAsync creates a new pipe instance for each connection and waits for a client. It then
 * hands the connected pipe to HandleClientAsync without awaiting it, so several agents are served
 * at once. Each handler reads envelopes, dispatches on their type name, and records registrations,
 * events and heartbeats under the session id taken from registration. The heartbeat map is shared
 * by all handlers under _lock, and GetAgentHeartbeats exposes a copy of it.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using DesignTimeTracker.Contracts.Messages;
using DesignTimeTracker.Contracts.Serialization;
using DesignTimeTracker.Service.Data;
using Microsoft.Extensions.Logging;

namespace DesignTimeTracker.Service.Ipc;

public sealed class PipeServer
{
    private readonly LocalBuffer _buffer;
    private readonly ILogger<PipeServer> _logger;
    /// <summary>
    /// Maps a session id to its latest registration or heartbeat time in UTC, and is read and
    /// written only inside _lock because handlers run concurrently.
    /// </summary>
    private readonly Dictionary<int, DateTime> _agentHeartbeats = [];
    private readonly object _lock = new();

    public PipeServer(LocalBuffer buffer, ILogger<PipeServer> logger)
    {
        _buffer = buffer;
        _logger = logger;
    }

    /// <summary>
    /// Grants read/write access to built-in users, and full control to LocalSystem and to the
    /// account running this process.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        try
        {
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User!,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));

            // MaxAllowedServerInstances lets the accept loop open a new instance while earlier
            // instances are still connected to agents.
            return NamedPipeServerStreamAcl.Create("DesignTimeTracker",
                PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // When the ACL'd pipe cannot be created, a pipe with default security is returned, so
            // the loop keeps accepting.
            _logger.LogWarning("PipeSecurity failed, falling back to default ACL (dev mode)");
            return new NamedPipeServerStream("DesignTimeTracker",
                PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
    }

    public async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("Agent connected");
                // The handler is not awaited, so the loop moves straight on to the next pipe; from
                // here the handler owns the pipe and disposes it.
                _ = HandleClientAsync(pipe, ct);
            }
            catch (OperationCanceledException)
            {
                // No handler took this pipe, so it is disposed here before the loop exits on
                // cancellation.
                pipe.Dispose();
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error accepting pipe connection");
                pipe.Dispose();
            }
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // -1 marks an unregistered connection; events arriving before registration are stored with
        // -1 and "unknown", and the cleanup in finally is skipped.
        var sessionId = -1;
        var userName = "unknown";

        try
        {
            while (pipe.IsConnected && !ct.IsCancellationRequested)
            {
                var envelope = await IpcSerializer.ReadAsync(pipe, ct).ConfigureAwait(false);
                if (envelope is null) break;

                // Envelopes whose type matches no case are ignored, and reading continues.
                switch (envelope.Type)
                {
                    case nameof(AgentRegistrationMessage):
                        var reg = IpcSerializer.Unwrap<AgentRegistrationMessage>(envelope);
                        if (reg is not null)
                        {
                            sessionId = reg.SessionId;
                            userName = reg.UserName;
                            _buffer.RegisterAgent(reg);
                            lock (_lock) { _agentHeartbeats[sessionId] = DateTime.UtcNow; }
                            _logger.LogInformation("Agent registered: {User} (session {Session})", userName, sessionId);
                        }
                        break;

                    case nameof(TrackingEventMessage):
                        var evt = IpcSerializer.Unwrap<TrackingEventMessage>(envelope);
                        if (evt is null) break;
                        // Uses the session id and user name saved from the latest registration on
                        // this connection.
                        _buffer.InsertEvent(sessionId, userName, evt);
                        _logger.LogDebug("Event: {Provider} {Type} {Doc}", evt.Provider, evt.EventType, evt.DocumentName);
                        break;

                    case nameof(HeartbeatMessage):
                        var hb = IpcSerializer.Unwrap<HeartbeatMessage>(envelope);
                        if (hb is null) break;
                        _buffer.UpdateHeartbeat(sessionId);
                        lock (_lock) { _agentHeartbeats[sessionId] = DateTime.UtcNow; }
                        break;
                }
            }
        }
        catch (IOException)
        {
            // An IOException is logged as an ordinary disconnect, not as an error.
            _logger.LogInformation("Agent disconnected: {User} (session {Session})", userName, sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling agent {Session}", sessionId);
        }
        finally
        {
            if (sessionId >= 0)
            {
                _buffer.DisconnectAgent(sessionId);
                lock (_lock) { _agentHeartbeats.Remove(sessionId); }
            }

            pipe.Dispose();
        }
    }

    public Dictionary<int, DateTime> GetAgentHeartbeats()
    {
        // Returns a copy, so callers can iterate it while handlers keep updating the original.
        lock (_lock) { return new Dictionary<int, DateTime>(_agentHeartbeats); }
    }
}
