/*
 * Runs a set of background workers as a Windows service and keeps them alive or stops them
 * together. OnStart builds a runtime host from the shared runtime state and launches seven workers
 * on one cancellation token. Each worker is registered in the host's health store and watched for
 * faults, and a fault in a fatal worker ends the whole process. OnStop and OnShutdown go through
 * StopServer, which cancels the token, waits in bounded slices, runs lockdown cleanup, marks the
 * workers stopped and disposes the host. When the stop lock is on and maintenance is off, a stop
 * also schedules a delayed restart of the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace GarvaTor.Service.Services;

public sealed class GarvaTorWindowsService : ServiceBase
{
    /// <summary>
    /// The pause between the deferred startup cleanup steps and the lockdown auto-start check.
    /// </summary>
    private static readonly TimeSpan DeferredStartupGraceDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The worker wait (12 s) and the lockdown wait (8 s) run one after the other, so a stop can
    /// take about 20 s plus the cleanup in the finally block.
    /// </summary>
    private static readonly TimeSpan StopWorkersTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan StopLockdownTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Waits are cut into slices of at most this length, so that the service control manager can be
    /// asked for more time before each slice.
    /// </summary>
    private static readonly TimeSpan StopWaitSlice = TimeSpan.FromSeconds(1);
    private readonly ServiceRuntimeState _runtimeState;
    private readonly Func<ServiceRuntimeState, ServiceRuntimeHost> _runtimeHostFactory;
    private ServiceRuntimeHost? _runtimeHost;
    private CancellationTokenSource? _cts;
    private Task? _serverTask;
    private Task? _monitorTask;
    private Task? _spamhausTask;
    private Task? _contentFilterTask;
    private Task? _ruleSummaryTask;
    private Task? _managedRuleDriftTask;
    private Task? _startupTask;
    /// <summary>
    /// Flags are kept as ints and changed through Interlocked or Volatile. They are written on the
    /// service control thread and read inside fault continuations on pool threads.
    /// </summary>
    private int _stopRequested;
    private int _fatalWorkerFaultRaised;

    internal GarvaTorWindowsService(ServiceRuntimeState runtimeState, Func<ServiceRuntimeState, ServiceRuntimeHost> runtimeHostFactory)
    {
        _runtimeState = runtimeState;
        _runtimeHostFactory = runtimeHostFactory;
        // ServiceName also goes into the sc.exe restart command that ScheduleSelfRestart builds.
        ServiceName = "GarvaTor";
        CanStop = true;
        CanPauseAndContinue = false;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        var onStartTimer = Stopwatch.StartNew();
        Console.WriteLine("Service OnStart begin.");
        // Clearing both flags lets a fresh start report faults again after an earlier stop or
        // fatal fault in the same process.
        Interlocked.Exchange(ref _stopRequested, 0);
        Interlocked.Exchange(ref _fatalWorkerFaultRaised, 0);
        try
        {
            // Asks the service control manager for two more minutes of start-pending time. Any
            // failure is ignored so that startup goes on.
            RequestAdditionalTime(120000);
        }
        catch
        {
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            var dependencyBuildTimer = Stopwatch.StartNew();
            _runtimeHost = _runtimeHostFactory(_runtimeState);
            dependencyBuildTimer.Stop();
            Console.WriteLine($"Service dependency build complete in {dependencyBuildTimer.ElapsedMilliseconds} ms.");

            // Task.Run gets CancellationToken.None so launching can't itself be cancelled. Only
            // the work sees the token, and it stops when StopServer cancels it.
            _serverTask = Task.Run(() => _runtimeHost.PipeServer.RunAsync(token), CancellationToken.None);
            ObserveWorkerTask("pipe-server", _serverTask);
            _monitorTask = Task.Run(() => _runtimeHost.Monitor.RunAsync(token), CancellationToken.None);
            ObserveWorkerTask("wfp-monitor", _monitorTask);
            _spamhausTask = StartLongRunningWorker(ct => _runtimeHost.DropManager.RunAsync(ct), token);
            ObserveWorkerTask("drop-manager", _spamhausTask);
            _contentFilterTask = Task.Run(() => _runtimeHost.ContentFilterManager.RunAsync(token), CancellationToken.None);
            ObserveWorkerTask("content-filter", _contentFilterTask);
            _ruleSummaryTask = Task.Run(() => _runtimeHost.Dispatcher.RunRuleSummaryRefreshLoopAsync(token), CancellationToken.None);
            ObserveWorkerTask("rule-summary-refresh", _ruleSummaryTask);
            _managedRuleDriftTask = Task.Run(() => _runtimeHost.Dispatcher.RunManagedRuleDriftLoopAsync(token), CancellationToken.None);
            ObserveWorkerTask("managed-rule-drift", _managedRuleDriftTask);
            _startupTask = Task.Run(() => RunDeferredStartupAsync(token), CancellationToken.None);
            ObserveWorkerTask("deferred-startup", _startupTask);

            onStartTimer.Stop();
            Console.WriteLine($"Service OnStart complete in {onStartTimer.ElapsedMilliseconds} ms.");
        }
        catch
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }

            _cts.Dispose();
            _cts = null;
            _runtimeHost?.Dispose();
            _runtimeHost = null;
            throw;
        }
    }

    protected override void OnStop()
    {
        // A stop with the stop lock on schedules a restart before the workers are torn down.
        // Maintenance mode turns this off.
        if (_runtimeState.ServiceStopLockEnabled && !_runtimeState.ServiceMaintenanceEnabled)
        {
            ScheduleSelfRestart();
        }

        StopServer();
    }

    protected override void OnShutdown()
    {
        // A system shutdown never schedules a restart. It only stops the workers.
        StopServer();
        base.OnShutdown();
    }

    private void StopServer()
    {
        var timer = Stopwatch.StartNew();
        // The flag is set before cancelling, so faults that workers raise while winding down are
        // ignored by HandleWorkerFault and don't fail the process.
        Interlocked.Exchange(ref _stopRequested, 1);
        try
        {
            _cts?.Cancel();
            // Seven is the number of worker fields. A null entry is a worker that was never
            // started, and it is skipped.
            var workerTasks = new List<Task>(7);
            if (_serverTask is not null)
            {
                workerTasks.Add(_serverTask);
            }

            if (_monitorTask is not null)
            {
                workerTasks.Add(_monitorTask);
            }

            if (_spamhausTask is not null)
            {
                workerTasks.Add(_spamhausTask);
            }

            if (_contentFilterTask is not null)
            {
                workerTasks.Add(_contentFilterTask);
            }

            if (_ruleSummaryTask is not null)
            {
                workerTasks.Add(_ruleSummaryTask);
            }

            if (_managedRuleDriftTask is not null)
            {
                workerTasks.Add(_managedRuleDriftTask);
            }

            if (_startupTask is not null)
            {
                workerTasks.Add(_startupTask);
            }

            if (workerTasks.Count > 0)
            {
                // WhenAll waits on every worker. It ends faulted if any worker faulted, and
                // canceled if one was canceled and none faulted.
                WaitForShutdownTask("service workers", Task.WhenAll(workerTasks), StopWorkersTimeout);
            }

            // If no host exists, the task is null and WaitForShutdownTask returns at once.
            WaitForShutdownTask("lockdown cleanup", _runtimeHost?.LockdownGuardian.StopAsync(CancellationToken.None, restoreRules: true, disableLockdown: false), StopLockdownTimeout);
        }
        catch
        {
        }
        finally
        {
            // This runs even when a wait timed out, so the host can be disposed while a worker is
            // still running. The fatal flag is read again now from the current runtime state.
            if (_runtimeHost is not null)
            {
                _runtimeHost.WorkerHealthStore.MarkStopped("pipe-server", IsFatalWorker("pipe-server"));
                _runtimeHost.WorkerHealthStore.MarkStopped("wfp-monitor", IsFatalWorker("wfp-monitor"));
                _runtimeHost.WorkerHealthStore.MarkStopped("drop-manager", IsFatalWorker("drop-manager"));
                _runtimeHost.WorkerHealthStore.MarkStopped("content-filter", IsFatalWorker("content-filter"));
                _runtimeHost.WorkerHealthStore.MarkStopped("rule-summary-refresh", IsFatalWorker("rule-summary-refresh"));
                _runtimeHost.WorkerHealthStore.MarkStopped("managed-rule-drift", IsFatalWorker("managed-rule-drift"));
                _runtimeHost.WorkerHealthStore.MarkStopped("deferred-startup", IsFatalWorker("deferred-startup"));
            }

            _cts?.Dispose();
            _cts = null;
            _serverTask = null;
            _monitorTask = null;
            _spamhausTask = null;
            _contentFilterTask = null;
            _ruleSummaryTask = null;
            _managedRuleDriftTask = null;
            _startupTask = null;
            _runtimeHost?.Dispose();
            _runtimeHost = null;
            timer.Stop();
            Console.WriteLine($"Service stop complete in {timer.ElapsedMilliseconds} ms.");
        }
    }

    private void WaitForShutdownTask(string label, Task? task, TimeSpan timeout)
    {
        if (task is null)
        {
            return;
        }

        var startedAt = Stopwatch.StartNew();
        while (!task.IsCompleted)
        {
            // Example: with a 12 s timeout and 11.4 s elapsed, remaining is 0.6 s, so the slice is
            // 0.6 s and 1600 ms of extra time is requested.
            var remaining = timeout - startedAt.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                Console.WriteLine($"Service stop timeout waiting for {label} after {timeout.TotalSeconds:0}s.");
                return;
            }

            var waitSlice = remaining < StopWaitSlice ? remaining : StopWaitSlice;
            try
            {
                // A slice is at most 1 s, so the request works out to between 1000 and 2000 ms.
                RequestAdditionalTime((int)Math.Max(1000, Math.Ceiling(Math.Min(5000, waitSlice.TotalMilliseconds + 1000))));
            }
            catch
            {
            }

            try
            {
                // Wait throws AggregateException once the task faults or is canceled. The loop
                // breaks, and the status checks below log it.
                task.Wait(waitSlice);
            }
            catch (AggregateException)
            {
                break;
            }
            catch
            {
                break;
            }
        }

        if (task.IsFaulted)
        {
            var fault = task.Exception?.GetBaseException();
            // The message comes from the innermost exception first, then from the aggregate, and
            // falls back to "unknown".
            Console.WriteLine($"Service stop warning: {label} faulted: {fault?.Message ?? task.Exception?.Message ?? "unknown"}");
            return;
        }

        if (task.IsCanceled)
        {
            Console.WriteLine($"Service stop warning: {label} canceled.");
        }
    }

    private void ObserveWorkerTask(string workerName, Task task)
    {
        if (task is null)
        {
            return;
        }

        // The fatal flag is worked out at launch from the current runtime state and stored with
        // the running mark.
        var fatalWorker = IsFatalWorker(workerName);
        _runtimeHost?.WorkerHealthStore.MarkRunning(workerName, fatalWorker);

        // With NotOnRanToCompletion and NotOnCanceled, the continuation runs only for a faulted
        // task. ExecuteSynchronously runs it on the thread that completes the task.
        _ = task.ContinueWith(
            t => HandleWorkerFault(workerName, t.Exception),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void HandleWorkerFault(string workerName, AggregateException? exception)
    {
        if (exception is null)
        {
            return;
        }

        // Faults during or after a stop, or once the token is cancelled, are left to StopServer's
        // logging.
        if (Volatile.Read(ref _stopRequested) != 0 || _cts is null || _cts.IsCancellationRequested)
        {
            return;
        }

        // Only the first fatal worker fault in a run is handled. Later fatal faults return here, so
        // the process cannot be failed twice. Non-fatal faults are always reported.
        var fatalWorker = IsFatalWorker(workerName);
        if (fatalWorker && Interlocked.Exchange(ref _fatalWorkerFaultRaised, 1) != 0)
        {
            return;
        }

        var baseException = exception.GetBaseException();
        // Example: if the base message is blank, the aggregate's own message is used. Otherwise
        // the base message is trimmed.
        var summary = string.IsNullOrWhiteSpace(baseException.Message)
            ? exception.Message
            : baseException.Message.Trim();
        var message = $"CRITICAL ERROR: service worker '{workerName}' faulted. {summary}";
        Console.WriteLine(message);
        // The worker is marked degraded before any termination, so non-fatal workers are reported
        // and the service keeps running.
        _runtimeHost?.WorkerHealthStore.MarkDegraded(workerName, fatalWorker, summary);

        if (!fatalWorker)
        {
            return;
        }

        try
        {
            // FailFast ends the process at once and writes the message and exception to the event
            // log. Killing the process tree is only a fallback if FailFast throws.
            Environment.FailFast(message, exception);
        }
        catch
        {
            try
            {
                Process.GetCurrentProcess().Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Unknown names count as fatal. The blocklist and content-filter workers are fatal only while
    /// one of their features is enabled. Example: with every blocklist flag false, a drop-manager
    /// fault is only marked degraded.
    /// </summary>
    private bool IsFatalWorker(string workerName)
    {
        return workerName switch
        {
            "pipe-server" => true,
            "wfp-monitor" => true,
            "drop-manager" => _runtimeState.BlocklistEnabled || _runtimeState.BlocklistMonitorEnabled || _runtimeState.BlocklistCustomMonitorEnabled || _runtimeState.BlocklistCustomEnforced,
            "content-filter" => _runtimeState.ContentFilterEnabled || _runtimeState.ContentFilterMonitorEnabled || _runtimeState.ContentFilterDnsHistoryEnabled,
            "rule-summary-refresh" => false,
            "managed-rule-drift" => false,
            "deferred-startup" => false,
            _ => true
        };
    }

    /// <summary>
    /// The steps run in order: firewall state, IPv6 block mode, orphaned temporary rules, the grace
    /// delay, then a possible lockdown start. Failed results are logged, and later steps still run.
    /// </summary>
    private async Task RunDeferredStartupAsync(CancellationToken cancellationToken)
    {
        var totalTimer = Stopwatch.StartNew();
        try
        {
            if (_runtimeHost is null)
            {
                return;
            }

            await ServiceStartupCoordinator.ApplyDesiredFirewallStateAsync(
                _runtimeHost.FirewallAdapter,
                _runtimeState,
                cancellationToken);

            var ipv6Result = await _runtimeHost.Dispatcher.EnsureIpv6BlockModeAppliedAsync(cancellationToken);
            if (!ipv6Result.Ok)
            {
                Console.WriteLine($"Deferred startup IPv6 block mode warning: {ipv6Result.Message}");
            }

            var orphanCleanup = await _runtimeHost.EphemeralRuleManager.CleanupOrphanedRulesAsync(cancellationToken);
            if (!orphanCleanup.Ok)
            {
                Console.WriteLine($"Deferred startup temporary-rule cleanup warning: {orphanCleanup.Message}");
            }
            else if (orphanCleanup.RemovedRuleCount > 0 || orphanCleanup.PrunedStateRuleCount > 0)
            {
                Console.WriteLine(
                    $"Deferred startup temporary-rule cleanup removed={orphanCleanup.RemovedRuleCount} prunedState={orphanCleanup.PrunedStateRuleCount}.");
            }

            // Cancelling during the delay throws OperationCanceledException, which is caught
            // below. The lockdown start is then skipped.
            await Task.Delay(DeferredStartupGraceDelay, cancellationToken);

            if (!_runtimeState.ServiceMaintenanceEnabled
                && _runtimeHost.LockdownGuardian.ShouldAutoStart())
            {
                var lockdownStart = await _runtimeHost.LockdownGuardian.StartAsync(cancellationToken);
                if (!lockdownStart.Ok)
                {
                    Console.WriteLine($"Deferred startup lockdown warning: {lockdownStart.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Deferred startup canceled.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Deferred startup error: {ex.Message}");
        }
        finally
        {
            totalTimer.Stop();
            Console.WriteLine($"Deferred startup complete in {totalTimer.ElapsedMilliseconds} ms.");
        }
    }

    private void ScheduleSelfRestart()
    {
        try
        {
            // The shell waits two seconds and then asks sc.exe to start this service by name, with
            // all output discarded. Failure to launch the command is ignored.
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c timeout /t 2 /nobreak >nul & sc.exe start \"{ServiceName}\" >nul 2>&1",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(startInfo);
        }
        catch
        {
        }
    }

    /// <summary>
    /// LongRunning asks for a dedicated thread, but only the part of the work before its first
    /// await runs there. Unwrap returns a task that tracks the whole asynchronous work rather than
    /// just the delegate call.
    /// </summary>
    private static Task StartLongRunningWorker(Func<CancellationToken, Task> work, CancellationToken token)
    {
        return Task.Factory
            .StartNew(() => work(token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
            .Unwrap();
    }
}
