using System.ServiceProcess;
using GarvaTor.Service.Services;

namespace GarvaTor.Service;

internal static class Program
{
    /// <summary>
    /// The control manager starts the service without a desktop session, so a non-interactive
    /// process logs as a service and an interactive one as a console run.
    /// </summary>
    private static void Main(string[] args)
    {
        ServiceLogBootstrap.Initialize(!Environment.UserInteractive, args);
        ServiceBase.Run(new GarvaTorWindowsService(new ServiceRuntimeState(), ServiceRuntimeHost.Create));
    }
}
