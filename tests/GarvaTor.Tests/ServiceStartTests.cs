/*
 * Runs the service end to end the way its entry point does. It seeds a network-health target in
 * the default repository, starts ServiceBase.Run on a long-running thread, then sends JSON request
 * lines through ServiceHarness.SendLineOverPipeAsync and deserializes each answer as a
 * ServiceResponse. The host is captured from the factory callback, so the test can read worker
 * health and query the repository the running service uses. Shutdown is a SIGTERM sent to this
 * process through libc kill, after which the run task must complete and each listed worker must
 * report stopped.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using GarvaTor.Service.Services;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Tests;

public sealed class ServiceStartTests
{
    /// <summary>
    /// Worker names expected in the host's health snapshot. Each must appear exactly once, since
    /// Single throws on zero or several matches, and must read running after the first ping and
    /// stopped after shutdown.
    /// </summary>
    private static readonly string[] Workers =
        ["pipe-server", "wfp-monitor", "drop-manager", "content-filter", "rule-summary-refresh", "managed-rule-drift", "deferred-startup"];

    /// <summary>
    /// Sends a signal to this test's own process. Binding to libc ties the test to a platform that
    /// provides it.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    /// <summary>
    /// Serializes an anonymous object with default options, so the Command and Args property names
    /// go over the wire as written.
    /// </summary>
    private static Task<ServiceResponse> CallAsync(object request) => CallLineAsync(JsonSerializer.Serialize(request));

    /// <summary>
    /// If the service closes without an answer, the null-forgiven line makes Deserialize throw
    /// instead of returning a null response.
    /// </summary>
    private static async Task<ServiceResponse> CallLineAsync(string line)
        => JsonSerializer.Deserialize<ServiceResponse>((await ServiceHarness.SendLineOverPipeAsync(line))!, IpcJson.SerializerOptions)!;

    /// <summary>
    /// Starts the service as Main does (ServiceBase.Run over the real ServiceRuntimeHost, on the
    /// machine's data folder, so it needs root as the service does), talks to it over its pipe and
    /// stops it with SIGTERM.
    /// </summary>
    [Fact]
    public async Task Service_runs_from_main_answers_on_its_pipe_samples_network_health_and_stops_on_sigterm()
    {
        // Seeded before the service starts, so its network-health sampler has a target to ping;
        // TargetId 0 asks the repository to assign an id.
        long targetId;
        using (var seed = new SqliteEventRepository())
        {
            targetId = (await seed.UpsertNetworkHealthTargetAsync(new NetworkHealthTargetRecord(0, "loopback", "127.0.0.1", true, "", ""), default)).TargetId;
        }

        ServiceRuntimeHost? host = null;
        // host is assigned only when the service calls the factory, and the assertions dereference
        // it only after the pipe has answered.
        var service = new GarvaTorWindowsService(new ServiceRuntimeState(), state => host = ServiceRuntimeHost.Create(state));
        // ServiceBase.Run blocks until the service stops, so it gets its own long-running thread,
        // and the task completes at shutdown.
        var run = Task.Factory.StartNew(() => ServiceBase.Run(service), TaskCreationOptions.LongRunning);
        try
        {
            // The first call also waits out startup, because the connect is retried while the pipe
            // does not exist yet.
            var pong = await CallAsync(new { Command = "ping" });
            Assert.True(pong.Success);
            Assert.All(Workers, name => Assert.Equal("running", host!.WorkerHealthStore.Snapshot().Single(x => x.WorkerName == name).State));

            var status = await CallAsync(new { Command = "get_status" });
            Assert.True(status.Success);
            Assert.Equal("False", status.Data!["licenseActive"]);
            Assert.Contains("\"State\"", status.Data["healthJson"]);
            // With no licence, a protected command answers LicenseRequired. An unknown command or
            // a JSON null answers ValidationFailed, malformed JSON answers UnhandledException, and
            // a blank line gets the connection closed with no answer.
            Assert.Equal("LicenseRequired", (await CallAsync(new { Command = "set_lockdown_enabled", Args = new { enabled = "true" } })).ErrorCode);
            Assert.Equal("ValidationFailed", (await CallAsync(new { Command = "no_such_command" })).ErrorCode);
            Assert.Equal("ValidationFailed", (await CallLineAsync("null")).ErrorCode);
            Assert.Equal("UnhandledException", (await CallLineAsync("{not json")).ErrorCode);
            Assert.Null(await ServiceHarness.SendLineOverPipeAsync("   "));

            // Pings are written on the sampler's own schedule, so the query is polled until a row
            // inside the window appears.
            var pings = await RetryAsync(async () =>
            {
                var rows = await host!.EventRepository.QueryNetworkHealthPingsAsync(targetId, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMinutes(1), 10, default);
                return rows.Count > 0 ? rows : throw new InvalidOperationException("no ping yet");
            });
            Assert.True(pings[0].Success, pings[0].Error);
            await host!.EventRepository.DeleteNetworkHealthTargetAsync(targetId, default);
        }
        finally
        {
            // Signal 15 is SIGTERM, and kill returns 0 on success. Being in finally, the service
            // is stopped even after a failed assertion, and the bounded wait turns a hung shutdown
            // into a failure.
            Assert.Equal(0, kill(Environment.ProcessId, 15));
            await run.WaitAsync(TimeSpan.FromSeconds(60));
        }

        Assert.All(Workers, name => Assert.Equal("stopped", host!.WorkerHealthStore.Snapshot().Single(x => x.WorkerName == name).State));
    }

    /// <summary>
    /// Makes up to 101 attempts, 200 ms apart, which is about 20 seconds. The filter stops catching
    /// at i = 100, so the last attempt's exception propagates.
    /// </summary>
    private static async Task<T> RetryAsync<T>(Func<Task<T>> attempt)
    {
        for (var i = 0; ; i++)
        {
            try
            {
                return await attempt();
            }
            catch (Exception) when (i < 100)
            {
                await Task.Delay(200);
            }
        }
    }
}
