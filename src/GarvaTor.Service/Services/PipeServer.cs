/*
 * Runs a named-pipe IPC endpoint that accepts any number of clients, each sending one JSON request
 * line and getting one JSON response line. RunAsync loops creating pipe instances and waiting for
 * a connection, then hands each connected stream to HandleClientLifetimeAsync on the thread pool,
 * which owns and disposes it. HandleClientAsync deserializes the request, passes it to the shared
 * CommandDispatcher, and writes back a ServiceResponse, turning any failure into an error
 * response. On Windows the pipe is restricted by BuildPipeSecurity.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Storage.Repositories;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Diagnostics;

namespace GarvaTor.Service.Services;

public sealed class PipeServer
{
    /// <summary>
    /// With no byte-order mark, the first response line is plain JSON. The reader still accepts a
    /// BOM if a client sends one.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    private readonly CommandDispatcher _dispatcher;

    public PipeServer(CommandDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public async Task RunAsync(CancellationToken stoppingToken)
    {
        Console.WriteLine("IPC pipe server started: GarvaTor.WFP.v1");

        while (!stoppingToken.IsCancellationRequested)
        {
            // This is declared outside the try block so the catch blocks can dispose an instance
            // that was created but never handed off.
            NamedPipeServerStream? server = null;
            try
            {
                // A fresh instance is made on every loop pass. MaxAllowedServerInstances lets a
                // new client connect while earlier handlers are still running detached. Pipe ACLs
                // exist only on Windows; elsewhere the pipe is created the same way without one.
                server = OperatingSystem.IsWindows()
                    ? NamedPipeServerStreamAcl.Create(
                        "GarvaTor.WFP.v1",
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        4096,
                        4096,
                        BuildPipeSecurity())
                    : new NamedPipeServerStream(
                        "GarvaTor.WFP.v1",
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        4096,
                        4096);

                await server.WaitForConnectionAsync(stoppingToken);
                // Never dispose an IPC client session before its response has been fully produced and flushed.
                _ = Task.Run(() => HandleClientLifetimeAsync(server, stoppingToken));
            }
            catch (OperationCanceledException) when (server is null)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                // Cancellation while waiting leaves an unconnected instance that no handler owns,
                // so it is disposed here before exiting.
                await server!.DisposeAsync();
                break;
            }
            catch (Exception ex)
            {
                if (server is not null)
                {
                    await server.DisposeAsync();
                }

                Console.WriteLine($"Pipe server loop error: {ex.Message}");
                // This pause keeps a repeating creation or connect error from spinning the loop.
                // The delay observes the token, so stopping ends the pause at once.
                await Task.Delay(500, stoppingToken);
            }
        }
    }

    /// <summary>
    /// After the handoff this method is the sole owner of the stream, and await using closes it
    /// only after HandleClientAsync has finished writing. Expected disconnect and shutdown
    /// exceptions are swallowed so the detached task never faults unobserved.
    /// </summary>
    private async Task HandleClientLifetimeAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        try
        {
            await using var owned = server;
            await HandleClientAsync(owned, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (IOException)
        {
            // Client disconnected while the service was processing the request.
        }
        catch (ObjectDisposedException)
        {
            // Connection already closed.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Pipe client handler error: {ex.Message}");
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        // leaveOpen keeps the reader and writer from closing the pipe themselves, so disposal
        // stays with the caller. AutoFlush sends each write at once, since the writer is never
        // disposed or flushed explicitly.
        using var reader = new StreamReader(server, Utf8NoBom, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
        var writer = new StreamWriter(server, Utf8NoBom, bufferSize: 1024, leaveOpen: true)
        {
            AutoFlush = true
        };

        // Only the first line is read. A client that closes without sending gets a null line, and
        // then no response is written.
        var line = await reader.ReadLineAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // This is pre-set so the finally block and the serializer always have a response, even if
        // an exception escapes before assignment.
        ServiceResponse response = new ServiceResponse(false, "Unhandled request.", "UnhandledException");
        var command = string.Empty;
        var dispatchTimer = Stopwatch.StartNew();
        try
        {
            // A body of the literal JSON null deserializes to null, which is reported as a
            // validation failure rather than dispatched.
            var request = JsonSerializer.Deserialize<ServiceRequest>(line, IpcJson.SerializerOptions);
            if (request is null)
            {
                response = new ServiceResponse(false, "Invalid request payload.", "ValidationFailed");
            }
            else
            {
                command = request.Command ?? string.Empty;
                response = await _dispatcher.DispatchAsync(request, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            response = new ServiceResponse(false, ex.Message, "UnhandledException");
        }
        finally
        {
            dispatchTimer.Stop();
            var commandLabel = string.IsNullOrWhiteSpace(command) ? "<unknown>" : command;
            var elapsedMs = dispatchTimer.ElapsedMilliseconds;
            // Only failures or slow calls are logged. For example, a success taking 1200 ms is
            // logged, and a success taking 40 ms is not.
            if (!response.Success || elapsedMs >= 1000)
            {
                Console.WriteLine(
                    $"IPC command '{commandLabel}' completed in {elapsedMs} ms (success={response.Success}, error={response.ErrorCode ?? "none"}).");
            }
        }

        var result = JsonSerializer.Serialize(response, IpcJson.SerializerOptions);
        try
        {
            await writer.WriteLineAsync(result);
        }
        catch (IOException)
        {
            // UI closed the pipe before reading the response. Command effects remain committed.
        }
        catch (ObjectDisposedException)
        {
            // Service is stopping or the client connection was already closed.
        }
    }

    private static PipeSecurity BuildPipeSecurity()
    {
        var security = new PipeSecurity();
        // Protecting the ACL drops inherited entries. Only LocalSystem and the local
        // Administrators group get allow entries, so other accounts cannot open the pipe.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        return security;
    }
}
