// Stands in, off Windows, for System.ServiceProcess.ServiceBase (package
// System.ServiceProcess.ServiceController): the service control manager's host for one service.
// There is no control manager here, so Run hosts the service in this console process: it starts
// the service, waits for SIGINT (Ctrl+C) or SIGTERM, and stops it.
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

/// <summary>
/// The members the hosted service sets and overrides. Outside a control manager there is nobody
/// to grant more time, so RequestAdditionalTime throws InvalidOperationException, as it does on
/// Windows when the process does not run as a service.
/// </summary>
public class ServiceBase
{
    public string ServiceName { get; set; } = string.Empty;

    public bool CanStop { get; set; }

    public bool CanPauseAndContinue { get; set; }

    public bool AutoLog { get; set; }

    protected virtual void OnStart(string[] args)
    {
    }

    protected virtual void OnStop()
    {
    }

    protected virtual void OnShutdown()
    {
    }

    public void RequestAdditionalTime(int milliseconds)
    {
        throw new InvalidOperationException("The service is not running under the service control manager.");
    }

    /// <summary>
    /// Starts the service with no start parameters (a control manager would pass its own, never the
    /// command line), blocks until SIGINT or SIGTERM, then stops it. While it runs, the service is
    /// the one ServiceController reports as Running.
    /// </summary>
    public static void Run(ServiceBase service)
    {
        using var stopRequested = new ManualResetEventSlim();
        void RequestStop(PosixSignalContext context)
        {
            // Cancelling keeps the runtime from ending the process before OnStop has run.
            context.Cancel = true;
            stopRequested.Set();
        }

        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, RequestStop);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, RequestStop);
        ServiceController.HostedServiceName = service.ServiceName;
        try
        {
            service.OnStart(Array.Empty<string>());
            stopRequested.Wait();
            service.OnStop();
        }
        finally
        {
            ServiceController.HostedServiceName = null;
        }
    }
}
