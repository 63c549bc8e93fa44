// Stands in, off Windows, for System.ServiceProcess.ServiceController and ServiceControllerStatus
// (package System.ServiceProcess.ServiceController): the service control manager's view of one
// service. There is no control manager here; the only service that exists is the one this process
// hosts, whose name the ServiceBase stand-in records when it runs it.
using System.ComponentModel;

namespace System.ServiceProcess;

/// <summary>
/// Status of one service. The values are those of the Windows SERVICE_* state constants.
/// </summary>
public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

/// <summary>
/// Answers Running for the service this process hosts. Any other name is not an installed service,
/// so Status throws InvalidOperationException around Win32 error 1060
/// (ERROR_SERVICE_DOES_NOT_EXIST), as Windows does for a missing service.
/// </summary>
public class ServiceController : IDisposable
{
    private readonly string _name;

    public ServiceController(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Name of the service this process hosts; null while it hosts none.
    /// </summary>
    internal static string? HostedServiceName { get; set; }

    public ServiceControllerStatus Status
    {
        get
        {
            var hosted = HostedServiceName;
            if (hosted is not null && string.Equals(hosted, _name, StringComparison.OrdinalIgnoreCase))
            {
                return ServiceControllerStatus.Running;
            }

            throw new InvalidOperationException($"Cannot open '{_name}' service on computer '.'.", new Win32Exception(1060));
        }
    }

    public void Dispose()
    {
    }
}
