using System.Runtime.InteropServices;

namespace GarvaTor.Service.Services;

/// <summary>
/// Turns the image path and process id of a network event into the app identity the rules and
/// storage use (see AppIdentity): "system" for the System process, "svc:" + service name for a
/// svchost.exe process that hosts exactly one service, else the path as given.
/// </summary>
internal static class AppEventIdentityResolver
{
    private const uint ScManagerEnumerateService = 0x0004;
    private const int ScEnumProcessInfo = 0;
    private const uint ServiceWin32 = 0x30;
    private const uint ServiceActive = 0x1;
    private const int ErrorMoreData = 234;

    /// <summary>
    /// The process-to-services map is read from the service control manager at most this often.
    /// </summary>
    private static readonly TimeSpan ServiceMapTtl = TimeSpan.FromSeconds(30);
    private static readonly object ServiceMapSync = new();
    private static Dictionary<int, List<string>> _servicesByPid = new();
    private static DateTimeOffset _serviceMapReadUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// path is the image path (a device or drive path), pid the owning process when known, and
    /// eventData the event's fields when the identity comes from a log record; the audit records
    /// name no service, so the process id decides which service a svchost.exe path stands for.
    /// </summary>
    public static string Resolve(string? path, int? pid, IReadOnlyDictionary<string, string>? eventData)
    {
        var value = (path ?? string.Empty).Trim();
        if (pid == 4 || value.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return "system";
        }

        var fileName = value[(value.LastIndexOfAny(['\\', '/']) + 1)..];
        if (pid is > 0 && fileName.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase)
            && GetServicesByPid().TryGetValue(pid.Value, out var services) && services.Count == 1)
        {
            return "svc:" + services[0];
        }

        return value;
    }

    private static Dictionary<int, List<string>> GetServicesByPid()
    {
        lock (ServiceMapSync)
        {
            var now = DateTimeOffset.UtcNow;
            if (now - _serviceMapReadUtc >= ServiceMapTtl)
            {
                _serviceMapReadUtc = now;
                try
                {
                    _servicesByPid = ReadRunningServices();
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                    // No service control manager here: no svchost path is resolved to a service.
                    _servicesByPid = new();
                }
            }

            return _servicesByPid;
        }
    }

    /// <summary>
    /// Running Win32 services by hosting process id, from EnumServicesStatusEx.
    /// </summary>
    private static Dictionary<int, List<string>> ReadRunningServices()
    {
        var result = new Dictionary<int, List<string>>();
        var manager = OpenSCManager(null, null, ScManagerEnumerateService);
        if (manager == IntPtr.Zero)
        {
            return result;
        }

        var buffer = IntPtr.Zero;
        try
        {
            uint resume = 0;
            uint size = 0;
            while (true)
            {
                var done = EnumServicesStatusEx(manager, ScEnumProcessInfo, ServiceWin32, ServiceActive, buffer, size,
                    out var needed, out var returned, ref resume, null);
                if (!done && Marshal.GetLastWin32Error() != ErrorMoreData)
                {
                    return result;
                }

                var entrySize = Marshal.SizeOf<EnumServiceStatusProcess>();
                for (var i = 0; i < returned; i++)
                {
                    var entry = Marshal.PtrToStructure<EnumServiceStatusProcess>(buffer + (i * entrySize));
                    var name = Marshal.PtrToStringUni(entry.ServiceName);
                    if (entry.ProcessId > 0 && !string.IsNullOrWhiteSpace(name))
                    {
                        var pid = (int)entry.ProcessId;
                        if (!result.TryGetValue(pid, out var names))
                        {
                            names = [];
                            result[pid] = names;
                        }

                        names.Add(name);
                    }
                }

                if (done)
                {
                    return result;
                }

                // More entries remain: grow the buffer to what the call asked for and go on.
                if (needed > size)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal((int)needed);
                    size = needed;
                }
            }
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }

            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// ENUM_SERVICE_STATUS_PROCESSW: the two name pointers, then SERVICE_STATUS_PROCESS.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EnumServiceStatusProcess
    {
        public IntPtr ServiceName;
        public IntPtr DisplayName;
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "EnumServicesStatusExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumServicesStatusEx(IntPtr manager, int infoLevel, uint serviceType, uint serviceState, IntPtr services,
        uint bufferSize, out uint bytesNeeded, out uint servicesReturned, ref uint resumeHandle, string? groupName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
