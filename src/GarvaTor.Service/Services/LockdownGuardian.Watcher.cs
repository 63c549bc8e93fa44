using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using GarvaTor.Core.Models;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    /// <summary>
    /// Firewall channel events for a rule added (2004; 2097 on newer builds) or modified (2005;
    /// 2099). A deleted rule lets no traffic through, so deletions are not watched.
    /// </summary>
    private const string FirewallRuleChangeQuery = "*[System[(EventID=2004 or EventID=2005 or EventID=2097 or EventID=2099)]]";

    /// <summary>
    /// Watches the Windows Firewall event channel so rule changes reach the loop as signals with a
    /// targeted rule name. If the watcher cannot start, the loop keeps polling on the configured
    /// interval; the failure is counted, and logged the first time.
    /// </summary>
    private void StartFirewallWatcher()
    {
        lock (_watcherSync)
        {
            if (_firewallWatcher is not null)
            {
                return;
            }

            EventLogWatcher? watcher = null;
            try
            {
                watcher = new EventLogWatcher(new EventLogQuery(FirewallLogChannel, PathType.LogName, FirewallRuleChangeQuery));
                watcher.EventRecordWritten += OnFirewallRuleEventWritten;
                watcher.Enabled = true;
                _firewallWatcher = watcher;
                _firewallWatcherAvailable = true;
            }
            catch (Exception ex)
            {
                watcher?.Dispose();
                _firewallWatcherAvailable = false;
                if (Interlocked.Increment(ref _watcherStartFailures) == 1)
                {
                    Console.WriteLine($"WARN Lockdown firewall watcher unavailable, scanning on the safety interval only: {ex.Message}");
                }
            }
        }
    }

    private void StopFirewallWatcher()
    {
        EventLogWatcher? watcher;
        lock (_watcherSync)
        {
            watcher = _firewallWatcher;
            _firewallWatcher = null;
            _firewallWatcherAvailable = false;
        }

        if (watcher is null)
        {
            return;
        }

        try
        {
            watcher.EventRecordWritten -= OnFirewallRuleEventWritten;
            watcher.Enabled = false;
            watcher.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Queues the changed rule's id for a targeted disable, with its display name and application
    /// (a service rule as "svc:name") as hints, then signals the loop. An event that cannot be
    /// read still signals, so a full scan covers it.
    /// </summary>
    private void OnFirewallRuleEventWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        try
        {
            using var record = e.EventRecord;
            if (record is not null)
            {
                var data = XDocument.Parse(record.ToXml())
                    .Descendants()
                    .Where(static x => x.Name.LocalName == "Data" && x.Attribute("Name") is not null)
                    .GroupBy(static x => x.Attribute("Name")!.Value, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(static g => g.Key, static g => g.First().Value.Trim(), StringComparer.OrdinalIgnoreCase);
                var ruleId = data.GetValueOrDefault("RuleId") ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(ruleId))
                {
                    var serviceName = data.GetValueOrDefault("ServiceName");
                    var appIdentity = AppIdentity.NormalizeForStorage(string.IsNullOrWhiteSpace(serviceName)
                        ? data.GetValueOrDefault("ApplicationPath")
                        : "svc:" + serviceName);
                    var displayName = data.GetValueOrDefault("RuleName") ?? string.Empty;
                    lock (_targetRuleSync)
                    {
                        if (_pendingTargetedRuleNames.Add(ruleId))
                        {
                            Interlocked.Increment(ref _targetedRulesQueued);
                        }

                        if (!string.IsNullOrWhiteSpace(appIdentity))
                        {
                            _pendingTargetedRuleAppIdentityHints[ruleId] = appIdentity;
                        }

                        if (!string.IsNullOrWhiteSpace(displayName))
                        {
                            _pendingTargetedRuleDisplayNameHints[ruleId] = displayName;
                        }
                    }
                }
            }
        }
        catch
        {
        }

        NotifyFirewallRulesMayHaveChanged();
    }
}
