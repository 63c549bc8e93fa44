/*
 * Describes a rule to create; every optional port and scope field defaults to "ANY", and Profile
 * defaults to "profile1" unless a caller overrides it.
 */
namespace GarvaTor.Firewall.Models;

public sealed record FirewallRuleRequest(
    string AppIdentity,
    string Action,
    string Direction,
    string Scope,
    string Protocol,
    string Profile = "profile1",
    string Ports = "ANY",
    string LocalScope = "ANY",
    string RemoteScope = "ANY",
    string LocalPorts = "ANY",
    string RemotePorts = "ANY");
