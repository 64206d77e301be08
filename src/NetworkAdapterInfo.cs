/*
 * Immutable record of one network adapter's identity, addressing, status, speed in Mbps and MTU.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.Security.Principal;

namespace FennoRio.TcpTweaker;

public sealed record NetworkAdapterInfo(
    string Id,
    string Name,
    string Description,
    string MacAddress,
    string IpAddress,
    string SubnetMask,
    string Gateway,
    string DnsServers,
    string Status,
    long SpeedMbps,
    int CurrentMtu,
    bool IsActive)
{
    /// <summary>
    /// For example, Name "Ethernet", Description "USB adapter" and inactive give "Ethernet — USB
    /// adapter (Inactive)".
    /// </summary>
    public override string ToString() => $"{Name} — {Description} ({(IsActive ? "Active" : "Inactive")})";
}
