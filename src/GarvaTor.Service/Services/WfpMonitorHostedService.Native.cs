using System.Runtime.InteropServices;
using System.Text;

namespace GarvaTor.Service.Services;

public sealed partial class WfpMonitorHostedService
{
    /// <summary>
    /// kernel32 QueryDosDevice, as ToDevicePath calls it. Where kernel32 is missing (off Windows)
    /// it gives 0, the failure value, so the drive path is kept as it is.
    /// </summary>
    private static uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax)
    {
        try
        {
            return NativeQueryDosDevice(lpDeviceName, lpTargetPath, ucchMax);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint NativeQueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
}
