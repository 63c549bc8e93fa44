/*
 * Defines the command names that the UI and the service pipe handlers share. Each value is the
 * constant's name in lowercase snake_case; for example, SetExcludeLocalHostPermanentStorage
 * becomes "set_exclude_local_host_permanent_storage". Every value in the class is distinct, so no
 * two commands can be confused by their text. Because these are const fields, C# copies each value
 * into any assembly that uses it at compile time. Changing a value therefore needs both the UI and
 * the service rebuilt.
 */
namespace GarvaTor.Contracts.Ipc;

/// <summary>
/// Command name constants shared between UI and service pipe handlers.
/// </summary>
public static class Commands
{
    // ── Profiles ──────────────────────────────────────────────────────────────
    public const string SetActiveProfile = "set_active_profile";

    // ── Service lifecycle ─────────────────────────────────────────────────────
    public const string Ping = "ping";
    /// <summary>
    /// GetStatus and GetStatusProbe differ only by the "_probe" suffix. A new name must differ from
    /// every existing value in full, not just from the constants near it.
    /// </summary>
    public const string GetStatus = "get_status";
    public const string GetStatusProbe = "get_status_probe";
    public const string ClearCriticalAlerts = "clear_critical_alerts";
    /// <summary>
    /// The Set prefix marks commands that assign a state named after the prefix, such as firewall
    /// profiles enabled or the default outbound setting.
    /// </summary>
    public const string SetFirewallProfilesEnabled = "set_firewall_profiles_enabled";
    public const string SetDefaultOutbound = "set_default_outbound";
    public const string EnableOurRules = "enable_our_rules";
    public const string SetLockdownEnabled = "set_lockdown_enabled";
    public const string SetLockdownMode = "set_lockdown_mode";
    /// <summary>
    /// AllowLockedApp and AllowExternalRuleName are separate commands, each with its own value.
    /// </summary>
    public const string AllowLockedApp = "allow_locked_app";
    public const string AllowExternalRuleName = "allow_external_rule_name";

    // ── External rule prompt ───────────────────────────────────────────────────
    public const string ResolveExternalRulePrompt = "resolve_external_rule_prompt";

    // ── Service / feature settings ────────────────────────────────────────────
    public const string SetServiceStopLock = "set_service_stop_lock";
    /// <summary>
    /// SetServiceStopLock and SetServiceMaintenance share the "set_service_" prefix but are
    /// separate commands with full, distinct values.
    /// </summary>
    public const string SetServiceMaintenance = "set_service_maintenance";
    public const string SetStatefulFlowRecording = "set_stateful_flow_recording";
    public const string SetExcludeLocalHostPermanentStorage = "set_exclude_local_host_permanent_storage";
    public const string SetIpv6BlockMode = "set_ipv6_block_mode";
    public const string SetBlocklistEnabled = "set_blocklist_enabled";
    public const string SetBlocklistLevel = "set_blocklist_level";
    /// <summary>
    /// The blocklist has three setters (enabled, level and config) plus RefreshBlocklist, each with
    /// its own command value.
    /// </summary>
    public const string SetBlocklistConfig = "set_blocklist_config";
    public const string RefreshBlocklist = "refresh_blocklist";
    public const string SetContentFilterConfig = "set_content_filter_config";
    /// <summary>
    /// QueryDnsEvents and QueryBlocklistHits keep the "query_" prefix used by the data queries
    /// further down.
    /// </summary>
    public const string QueryDnsEvents = "query_dns_events";
    public const string QueryBlocklistHits = "query_blocklist_hits";
    public const string ClearDnsHistory = "clear_dns_history";
    public const string SetSpamhausDropEnabled = "set_spamhaus_drop_enabled"; // SPAMHAUS DROP IP blocklist toggle
    public const string RefreshSpamhausDrop = "refresh_spamhaus_drop"; // Force-download fresh SPAMHAUS DROP lists

    // ── App rules ─────────────────────────────────────────────────────────────
    public const string GetAppPromptPrefs = "get_app_prompt_prefs";
    public const string SetAppPromptPrefs = "set_app_prompt_prefs";
    /// <summary>
    /// The temporary allow and block commands, and the one-shot block, have separate values.
    /// </summary>
    public const string CreateTemporaryAllow = "create_temporary_allow";
    public const string CreateTemporaryBlock = "create_temporary_block";
    public const string CreateOneShotBlock = "create_one_shot_block";
    public const string UpsertAppRule = "upsert_app_rule";
    /// <summary>
    /// The value follows the same snake_case pattern: UndoRuleChange becomes "undo_rule_change".
    /// </summary>
    public const string UndoRuleChange = "undo_rule_change";

    // ── Port blocks ───────────────────────────────────────────────────────────
    public const string UpsertPortBlock = "upsert_port_block";
    /// <summary>
    /// The port block commands use three verbs on one noun: upsert, query and delete.
    /// </summary>
    public const string QueryPortBlocks = "query_port_blocks";
    public const string DeletePortBlock = "delete_port_block";

    // ── Rule cleanup ──────────────────────────────────────────────────────────
    public const string RemoveOurRulesForApp = "remove_our_rules_for_app";
    /// <summary>
    /// RemoveRuleByName is separate from RemoveOurRulesForApp above it, with its own value.
    /// </summary>
    public const string RemoveRuleByName = "remove_rule_by_name";

    // ── Data queries ──────────────────────────────────────────────────────────
    public const string QueryEvents = "query_events";
    /// <summary>
    /// Each data query name starts with "query_", except the network health upsert, delete, reset
    /// and pause commands in this group.
    /// </summary>
    public const string QueryTransientEvents = "query_transient_events";
    public const string QueryOpenConnectionUsage = "query_open_connection_usage";
    public const string QueryMapPayload = "query_map_payload";
    public const string QueryAppDetailEvents = "query_app_detail_events";
    public const string QueryAppBandwidthSeries = "query_app_bandwidth_series";
    public const string QueryNetworkHealthTargets = "query_network_health_targets";
    public const string QueryNetworkHealthSeries = "query_network_health_series";
    public const string UpsertNetworkHealthTarget = "upsert_network_health_target";
    public const string DeleteNetworkHealthTarget = "delete_network_health_target";
    public const string ResetNetworkHealthTarget = "reset_network_health_target";
    public const string SetNetworkHealthPaused = "set_network_health_paused";
    public const string QueryApps = "query_apps";
    public const string QueryAppRules = "query_app_rules";
    public const string QueryProfileRules = "query_profile_rules";

    // ── SaaS / Licensing ──────────────────────────────────────────────────────
    public const string GetLicenseStatus = "get_license_status";
    /// <summary>
    /// The licensing group also holds ForceResync, whose value does not share the license prefix.
    /// </summary>
    public const string ActivateLicenseCode = "activate_license_code";
    public const string ForceResync = "force_resync";

    // ── Maintenance ───────────────────────────────────────────────────────────
    public const string ClearProfileRules = "clear_profile_rules";
    /// <summary>
    /// "reset_firewall_all_rules" and "reset_firewall_defaults" share a prefix, so the full strings
    /// must be kept apart.
    /// </summary>
    public const string ResetFirewallAllRules = "reset_firewall_all_rules";
    public const string ResetFirewallDefaults = "reset_firewall_defaults";
    public const string ClearHistory = "clear_history";
    public const string CleanupOrphanedApps = "cleanup_orphaned_apps";
    public const string SetRetentionDays = "set_retention_days";
    public const string OptimizeDatabase = "optimize_database";
}
