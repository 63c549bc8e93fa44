/*
 * Builds the service's collaborators in dependency order and keeps them together for the host's
 * lifetime. Create chooses one firewall adapter and passes it, together with the shared runtime
 * state and event repository, to each component that takes them, so all of them act on the same
 * instances. If any constructor throws, the already-created event repository is disposed before
 * the exception propagates. Dispose releases only the event repository.
 */
using System;
using GarvaTor.Firewall;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

/// <summary>
/// Owns the service runtime collaborators so startup/shutdown can be managed in one place.
/// </summary>
internal sealed class ServiceRuntimeHost : IDisposable
{
    /// <summary>
    /// Private, so instances come only from Create, which fills every property before returning.
    /// </summary>
    private ServiceRuntimeHost(
        ServiceRuntimeState runtimeState,
        IFirewallAdapter firewallAdapter,
        SqliteEventRepository eventRepository,
        ServiceWorkerHealthStore workerHealthStore,
        EphemeralRuleManager ephemeralRuleManager,
        DropManager dropManager,
        ContentFilterManager contentFilterManager,
        LicenseManager licenseManager,
        CriticalAlertStore criticalAlertStore,
        LockdownGuardian lockdownGuardian,
        WfpMonitorHostedService monitor,
        CommandDispatcher dispatcher,
        PipeServer pipeServer)
    {
        RuntimeState = runtimeState;
        FirewallAdapter = firewallAdapter;
        EventRepository = eventRepository;
        WorkerHealthStore = workerHealthStore;
        EphemeralRuleManager = ephemeralRuleManager;
        DropManager = dropManager;
        ContentFilterManager = contentFilterManager;
        LicenseManager = licenseManager;
        CriticalAlertStore = criticalAlertStore;
        LockdownGuardian = lockdownGuardian;
        Monitor = monitor;
        Dispatcher = dispatcher;
        PipeServer = pipeServer;
    }

    public ServiceRuntimeState RuntimeState { get; }
    public IFirewallAdapter FirewallAdapter { get; }
    public SqliteEventRepository EventRepository { get; }
    public ServiceWorkerHealthStore WorkerHealthStore { get; }
    public EphemeralRuleManager EphemeralRuleManager { get; }
    public DropManager DropManager { get; }
    public ContentFilterManager ContentFilterManager { get; }
    public LicenseManager LicenseManager { get; }
    public CriticalAlertStore CriticalAlertStore { get; }
    public LockdownGuardian LockdownGuardian { get; }
    public WfpMonitorHostedService Monitor { get; }
    public CommandDispatcher Dispatcher { get; }
    public PipeServer PipeServer { get; }

    public static ServiceRuntimeHost Create(ServiceRuntimeState runtimeState)
    {
        // When the Windows adapter reports no support, a no-op adapter is used instead so the rest
        // of the graph can still be built.
        IFirewallAdapter firewallAdapter = WindowsFirewallAdapter.IsSupported()
            ? new WindowsFirewallAdapter()
            : new NoopFirewallAdapter();

        // Declared outside the try so the catch can dispose it if a later constructor fails.
        SqliteEventRepository? eventRepository = null;
        try
        {
            eventRepository = new SqliteEventRepository();
            var workerHealthStore = new ServiceWorkerHealthStore();
            var ephemeralRuleManager = new EphemeralRuleManager(firewallAdapter);
            var dropManager = new DropManager(firewallAdapter, eventRepository, runtimeState);
            var contentFilterManager = new ContentFilterManager(firewallAdapter, runtimeState);
            var licenseManager = new LicenseManager();
            var criticalAlertStore = new CriticalAlertStore();
            // Built after the alert store and ephemeral rule manager it receives; the construction
            // order here follows each component's constructor arguments.
            var lockdownGuardian = new LockdownGuardian(
                firewallAdapter,
                runtimeState,
                criticalAlertStore,
                eventRepository,
                ephemeralRuleManager);
            // Must exist before the dispatcher, which receives it as its last argument.
            var monitor = new WfpMonitorHostedService(
                eventRepository,
                ephemeralRuleManager,
                runtimeState,
                firewallAdapter,
                criticalAlertStore,
                contentFilterManager,
                dropManager,
                null,
                TimeSpan.FromSeconds(30),
                false,
                2500);
            var dispatcher = new CommandDispatcher(
                firewallAdapter,
                runtimeState,
                eventRepository,
                workerHealthStore,
                lockdownGuardian,
                ephemeralRuleManager,
                dropManager,
                contentFilterManager,
                licenseManager,
                criticalAlertStore,
                monitor);
            // Built last, because it depends only on the dispatcher.
            var pipeServer = new PipeServer(dispatcher);

            return new ServiceRuntimeHost(runtimeState, firewallAdapter, eventRepository, workerHealthStore, ephemeralRuleManager, dropManager, contentFilterManager, licenseManager, criticalAlertStore, lockdownGuardian, monitor, dispatcher, pipeServer);
        }
        catch
        {
            // Only the repository is released on failure, and the original exception is rethrown
            // unchanged.
            eventRepository?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Disposes the event repository only; this method does not stop the monitor, the pipe server
    /// or the other components.
    /// </summary>
    public void Dispose()
    {
        EventRepository.Dispose();
    }
}
