/*
 * Reapplies the desired firewall state at service startup from one snapshot of the runtime state:
 * profile enablement first, then default outbound blocking, each only when its value is marked
 * known.
 */
using GarvaTor.Firewall;

namespace GarvaTor.Service.Services;

static class ServiceStartupCoordinator
{
    public static async Task ApplyDesiredFirewallStateAsync(
        IFirewallAdapter firewallAdapter,
        ServiceRuntimeState runtimeState,
        CancellationToken cancellationToken)
    {
        var desired = runtimeState.GetDesiredFirewallStateSnapshot();

        if (desired.ProfilesEnabledKnown)
        {
            var profilesResult = await firewallAdapter.SetProfilesEnabledAsync(
                desired.ProfilesEnabled,
                cancellationToken);
            // A failed result only prints a warning, so the outbound step still runs and startup
            // is not stopped.
            if (!profilesResult.Success)
            {
                Console.WriteLine($"Startup firewall profile restore warning: {profilesResult.Message}");
            }
        }

        if (desired.DefaultOutboundBlockKnown)
        {
            var outboundResult = await firewallAdapter.SetDefaultOutboundAsync(
                desired.DefaultOutboundBlock,
                cancellationToken);
            if (!outboundResult.Success)
            {
                Console.WriteLine($"Startup default outbound restore warning: {outboundResult.Message}");
            }
        }
    }
}
