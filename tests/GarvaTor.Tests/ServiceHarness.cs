using System.Net;
using System.Net.Sockets;
using System.Text;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Firewall;
using GarvaTor.Service.Services;
using GarvaTor.Storage.Repositories;

// Several tests set process-wide environment variables (the Event Log and ETW stand-ins) or use
// the service's fixed pipe name, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvaTor.Tests;

/// <summary>
/// The service's collaborators wired as ServiceRuntimeHost.Create wires them, but on temporary
/// paths, with the firewall simulator and Unbound on a free loopback port, so a test can send
/// commands through DispatchAsync or, behind the licence check, through RouteCommandAsync.
/// </summary>
internal sealed class ServiceHarness : IDisposable
{
    private readonly UnboundManager _unbound;

    public ServiceHarness()
    {
        Firewall = new NoopFirewallAdapter();
        Repository = new SqliteEventRepository(PathOf("garvator.sqlite"));
        State = new ServiceRuntimeState(PathOf("service_state.json"));
        Ephemeral = new EphemeralRuleManager(Firewall, PathOf("ephemeral_rules.json"));
        Drop = new DropManager(Firewall, Repository, State, PathOf("firehol_blocklist_cache.json"));
        File.WriteAllText(PathOf("hosts"), "127.0.0.1 localhost\n");
        _unbound = new UnboundManager(PathOf("unbound"), UnboundPort);
        ContentFilter = new ContentFilterManager(Firewall, State, Dir, PathOf("hosts"), _unbound);
        Licence = new LicenseManager(PathOf("license_state.json"));
        Lockdown = new LockdownGuardian(Firewall, State, Alerts, Repository, Ephemeral, PathOf("lockdown_state.json"));
        Monitor = new WfpMonitorHostedService(Repository, Ephemeral, State, Firewall, Alerts, ContentFilter, Drop,
            new EtwOverflowStore(PathOf("etw_overflow.jsonl")), TimeSpan.FromSeconds(30), false, 2500);
        Dispatcher = new CommandDispatcher(Firewall, State, Repository, Health, Lockdown, Ephemeral, Drop, ContentFilter, Licence, Alerts, Monitor,
            PathOf("rule_summary_snapshot.json"));
    }

    public string Dir { get; } = Directory.CreateTempSubdirectory("garvator-service-").FullName;
    public int UnboundPort { get; } = FreePort();
    public NoopFirewallAdapter Firewall { get; }
    public SqliteEventRepository Repository { get; }
    public ServiceRuntimeState State { get; }
    public EphemeralRuleManager Ephemeral { get; }
    public DropManager Drop { get; }
    public ContentFilterManager ContentFilter { get; }
    public LicenseManager Licence { get; }
    public CriticalAlertStore Alerts { get; } = new();
    public ServiceWorkerHealthStore Health { get; } = new();
    public LockdownGuardian Lockdown { get; }
    public WfpMonitorHostedService Monitor { get; }
    public CommandDispatcher Dispatcher { get; }

    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// The whole dispatch path, licence check included.
    /// </summary>
    public Task<ServiceResponse> SendAsync(string command, Dictionary<string, string>? args = null)
        => Dispatcher.DispatchAsync(new ServiceRequest(command, args), CancellationToken.None);

    /// <summary>
    /// The routing step behind the licence check, for protected commands.
    /// </summary>
    public Task<ServiceResponse> RouteAsync(string command, Dictionary<string, string>? args = null)
        => Dispatcher.RouteCommandAsync(command, args ?? new Dictionary<string, string>(), CancellationToken.None);

    public void Dispose()
    {
        _unbound.DisableAsync(CancellationToken.None).GetAwaiter().GetResult();
        Repository.Dispose();
        Directory.Delete(Dir, recursive: true);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The rcode of an A query for name to the resolver on the loopback port.
    /// </summary>
    public static int QueryRcode(int port, string name)
    {
        var query = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            query.Add((byte)label.Length);
            query.AddRange(Encoding.ASCII.GetBytes(label));
        }

        query.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.ReceiveTimeout = 2000;
        udp.Send(query.ToArray(), query.Count, new IPEndPoint(IPAddress.Loopback, port));
        IPEndPoint? from = null;
        return udp.Receive(ref from)[3] & 0x0F;
    }

    /// <summary>
    /// Sends one request line over the service pipe (a Unix socket off Windows) and returns the
    /// answer line, or null when the service closes the connection without one. Like a pipe client
    /// that finds no free server instance, it retries the connection for a while: the server makes
    /// its next instance only after handing the last one to a handler.
    /// </summary>
    public static async Task<string?> SendLineOverPipeAsync(string line)
    {
        Socket socket;
        for (var attempt = 0; ; attempt++)
        {
            socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeNames.ServiceV1)));
                break;
            }
            catch (SocketException) when (attempt < 200)
            {
                socket.Dispose();
                await Task.Delay(100);
            }
        }

        using var _ = socket;

        await using var stream = new NetworkStream(socket, ownsSocket: false);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
    }
}
