/*
 * Changes per-adapter network settings (IPv4 MTU, DNS servers, IPv4 and IPv6 bindings, WLAN
 * auto-configuration, the hosts file and QoS policies). Each setter first records the current
 * state through BackupService. It then applies the change through PowerShell, the registry, the
 * native WLAN API or file I/O, reads the value back, and throws if it differs. Because recording
 * comes first, the previous state is already recorded when an apply or readback fails. Restore
 * dispatches a RecoveryEntry by Kind back into these same setters, so the Name and Value formats
 * each setter records must stay in step with what Restore parses.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

/// <summary>Native operations whose privileged readback is verified before they are reported successful.</summary>
public static class VerifiedOperations
{
    /// <summary>
    /// Rejects values outside 576–9000, then reads NlMtuBytes from both policy stores and records
    /// each as its own "mtu" entry named by the store. A non-numeric readback aborts before any
    /// store is changed. The persistent store is set before the active one, so a value of 1500 ends
    /// up in both.
    /// </summary>
    public static void Mtu(string id,int value)
    { if(value<576||value>9000)throw new ArgumentOutOfRangeException(nameof(value),"IPv4 MTU must be 576–9000."); string p=RecoveryService.AdapterScript(id); foreach(string store in new[]{"PersistentStore","ActiveStore"}){string old=CommandRunner.PowerShell(p+$"Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {store} | Select-Object -ExpandProperty NlMtuBytes",30000);if(!int.TryParse(old,out _))throw new InvalidOperationException("MTU state unavailable.");BackupService.Record(new RecoveryEntry("mtu",id,store,old,true));} SetMtuStore(id,value,"PersistentStore");SetMtuStore(id,value,"ActiveStore");}
    /// <summary>
    /// Sets and re-reads the MTU in one script, throwing inside PowerShell on mismatch. The store
    /// name is interpolated raw, so callers pass only the two known store names. The doubled braces
    /// become literal script braces.
    /// </summary>
    private static void SetMtuStore(string id,int value,string store){CommandRunner.PowerShell(RecoveryService.AdapterScript(id)+$"Set-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {store} -NlMtuBytes {value}; "+$"if ((Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {store}).NlMtuBytes -ne {value}) {{ throw 'MTU readback failed' }}",30000);}
    public static void Dns(string id,string primary,string secondary)
    { foreach(string value in new[]{primary,secondary}.Where(v=>v.Length>0)){ if(!IPAddress.TryParse(value,out IPAddress? ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("Enter valid IPv4 DNS addresses."); } if(primary.Length==0&&secondary.Length!=0)throw new ArgumentException("A secondary DNS server requires a primary server."); DnsAddresses(id,[.. new[]{primary,secondary}.Where(v=>v.Length>0)]); }
    private static void DnsAddresses(string id,string[] addresses)
    { foreach(string value in addresses){if(!IPAddress.TryParse(value,out IPAddress? ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("Invalid DNS recovery address.");} string p=RecoveryService.AdapterScript(id);string old;using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\"+id)??throw new InvalidOperationException("DNS configuration could not be captured."))old=key.GetValue("NameServer")?.ToString()??"";string normalized=string.IsNullOrWhiteSpace(old)?"":string.Join(',',old.Split([',',' ',';'],StringSplitOptions.RemoveEmptyEntries));BackupService.Record(new RecoveryEntry("dns",id,string.IsNullOrWhiteSpace(old)?"automatic":"static",normalized,true)); string set=addresses.Length==0?"-ResetServerAddresses" : "-ServerAddresses @("+string.Join(',',addresses.Select(Ps))+")"; CommandRunner.PowerShell(p+"Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4 | Set-DnsClientServerAddress "+set,30000);if(addresses.Length!=0&&CommandRunner.PowerShell(p+"(Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4).ServerAddresses -join ','",30000)!=string.Join(',',addresses))throw new IOException("DNS readback failed.");if(addresses.Length==0){using RegistryKey? verify=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\"+id);if(!string.IsNullOrWhiteSpace(verify?.GetValue("NameServer")?.ToString()))throw new IOException("Automatic DNS readback failed.");}
    }
    /// <summary>
    /// Every DNS address, QoS name and executable pattern spliced into a script here goes through
    /// CommandRunner.Literal.
    /// </summary>
    private static string Ps(string value)=>CommandRunner.Literal(value);
    /// <summary>
    /// True only when the ms_tcpip6 readback parses as a boolean and is true; empty or other output
    /// reads as disabled. The adapter name is wildcard-escaped so brackets or asterisks in it match
    /// literally.
    /// </summary>
    public static bool ReadIpv6(string id)=>bool.TryParse(CommandRunner.PowerShell(RecoveryService.AdapterScript(id)+"(Get-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip6).Enabled",30000),out bool b)&&b;
    /// <summary>
    /// Records the old binding text, which Restore feeds to bool.Parse. The new state is sent as
    /// $true or $false, and the readback is compared with "True" or "False", relying on PowerShell
    /// printing booleans with that casing.
    /// </summary>
    public static void Ipv6(string id,bool enabled)
    { string p=RecoveryService.AdapterScript(id);string get=p+"(Get-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip6).Enabled";string old=CommandRunner.PowerShell(get,30000);if(!bool.TryParse(old,out _))throw new IOException("IPv6 binding state unavailable.");BackupService.Record(new RecoveryEntry("ipv6",id,"binding",old,true));CommandRunner.PowerShell(p+"Set-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip6 -Enabled $"+enabled.ToString().ToLowerInvariant(),30000);if(CommandRunner.PowerShell(get,30000)!=enabled.ToString())throw new IOException("IPv6 binding readback failed.");}
    public static bool ReadIpv4(string id)=>bool.TryParse(CommandRunner.PowerShell(RecoveryService.AdapterScript(id)+"(Get-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip).Enabled",30000),out bool b)&&b;
    /// <summary>
    /// Same sequence as Ipv6, applied to the ms_tcpip component and recorded as kind "ipv4".
    /// </summary>
    public static void Ipv4(string id,bool enabled)
    { string p=RecoveryService.AdapterScript(id);string get=p+"(Get-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip).Enabled";string old=CommandRunner.PowerShell(get,30000);if(!bool.TryParse(old,out _))throw new IOException("IPv4 binding state unavailable.");BackupService.Record(new RecoveryEntry("ipv4",id,"binding",old,true));CommandRunner.PowerShell(p+"Set-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip -Enabled $"+enabled.ToString().ToLowerInvariant(),30000);if(CommandRunner.PowerShell(get,30000)!=enabled.ToString())throw new IOException("IPv4 binding readback failed.");}
    /// <summary>
    /// Native WLAN entry points, each returning a Win32 error code that is zero on success.
    /// </summary>
    [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint version,nint reserved,out uint negotiated,out nint handle);
    [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(nint handle,nint reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanQueryInterface(nint handle,ref Guid guid,int opcode,nint reserved,out uint size,out nint data,out int type);
    [DllImport("wlanapi.dll")] private static extern uint WlanSetInterface(nint handle,ref Guid guid,int opcode,uint size,ref int data,nint reserved);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(nint memory);
    /// <summary>
    /// A nonzero code becomes a Win32Exception carrying that code, so the message is the system's
    /// text for it.
    /// </summary>
    private static void Check(uint result){if(result!=0)throw new Win32Exception((int)result);}
    /// <summary>
    /// id must be a GUID string, or Guid.Parse throws. The first four bytes of the returned buffer
    /// are read as an int, and any nonzero value means enabled. The buffer is freed and the handle
    /// closed in finally blocks, even when the query fails.
    /// </summary>
    public static bool ReadWifi(string id)
    { Guid g=Guid.Parse(id); Check(WlanOpenHandle(2,0,out _,out nint h)); try{Check(WlanQueryInterface(h,ref g,1,0,out _,out nint data,out _));try{return Marshal.ReadInt32(data)!=0;}finally{WlanFreeMemory(data);}}finally{WlanCloseHandle(h,0);} }
    /// <summary>
    /// Records the old state as "True" or "False" for Restore's bool.Parse. It then writes a 4-byte
    /// 1 or 0, closes the handle, and verifies through ReadWifi on a fresh handle.
    /// </summary>
    public static void Wifi(string id,bool enabled)
    { bool old=ReadWifi(id);BackupService.Record(new RecoveryEntry("wifi",id,"autoconfig",old.ToString(),true));Guid g=Guid.Parse(id);Check(WlanOpenHandle(2,0,out _,out nint h));try{int value=enabled?1:0;Check(WlanSetInterface(h,ref g,1,4,ref value,0));}finally{WlanCloseHandle(h,0);} if(ReadWifi(id)!=enabled)throw new IOException("WLAN autoconfiguration readback failed."); }
    /// <summary>
    /// Each restore goes through the same verified setters, so it records a new backup of the state
    /// it overwrites. The MTU store name is whitelisted because it is interpolated into the script.
    /// A QoS entry whose Target has the "FennoRio-" prefix but no catalog profile is rebuilt from
    /// the suffix, with 46 used when Value does not parse.
    /// </summary>
    public static void Restore(RecoveryEntry entry)
    { switch(entry.Kind){ case "hosts":Hosts(entry.Exists?Convert.FromBase64String(entry.Value):null);break; case "wifi":Wifi(entry.Target,bool.Parse(entry.Value));break; case "ipv6":Ipv6(entry.Target,bool.Parse(entry.Value));break; case "ipv4":Ipv4(entry.Target,bool.Parse(entry.Value));break; case "dns":DnsAddresses(entry.Target,entry.Name=="automatic"?[] : entry.Value.Split(',',StringSplitOptions.RemoveEmptyEntries));break; case "mtu":if(entry.Name is not("ActiveStore"or"PersistentStore"))throw new InvalidDataException("Invalid MTU store.");string current=CommandRunner.PowerShell(RecoveryService.AdapterScript(entry.Target)+$"(Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {entry.Name}).NlMtuBytes",30000);BackupService.Record(entry with{Value=current});SetMtuStore(entry.Target,int.Parse(entry.Value),entry.Name);break; case "qos":if(entry.Exists&&entry.Name!="policy-complete")throw new InvalidDataException("Legacy QoS backup lacks complete policy verification; restore it with Windows policy tools.");var profile=Catalog.QosProfiles.FirstOrDefault(p=>"FennoRio-"+p.Id==entry.Target);if(profile is not null)Qos(profile,entry.Exists);else if(entry.Target.StartsWith("FennoRio-",StringComparison.OrdinalIgnoreCase)){string id=entry.Target["FennoRio-".Length..];int port=int.TryParse(entry.Value,out int p)?p:46;Qos(new QosGameProfile(id,id,id,port,"Expedited Forwarding (EF)","Custom policy"),entry.Exists);}else throw new InvalidDataException("Unknown QoS recovery target: "+entry.Target);break; default:throw new InvalidDataException("Unknown recovery operation."); } }
    /// <summary>
    /// Records the file as base64 with Exists false and an empty Value when absent. Restore passes
    /// null for such an entry, so a hosts file that did not exist is deleted again. With null
    /// content there is no readback. Otherwise the whole file is compared byte for byte after
    /// writing.
    /// </summary>
    public static void Hosts(byte[]? content)
    { string path=NetworkService.HostsFilePath;bool existed=File.Exists(path);BackupService.Record(new RecoveryEntry("hosts","hosts","content",existed?Convert.ToBase64String(File.ReadAllBytes(path)):"",existed));if(content is null){if(existed)File.Delete(path);return;} File.WriteAllBytes(path,content);if(!File.ReadAllBytes(path).SequenceEqual(content))throw new IOException("Hosts readback failed."); }
    /// <summary>
    /// Returns early without a backup when the policy is already in the requested state. The
    /// "FennoRio-" prefix and "policy-complete" name must match what Restore expects. Value holds
    /// the DSCP value only when a policy existed.
    /// </summary>
    public static void Qos(QosGameProfile profile,bool enabled)
    { string name="FennoRio-"+profile.Id;bool old=QosOwnership.Read(profile);if(old==enabled)return;BackupService.Record(new RecoveryEntry("qos",name,"policy-complete",old?profile.DscpValue.ToString():"",old));CommandRunner.PowerShell(enabled?"New-NetQosPolicy -PolicyStore localhost -Name "+Ps(name)+" -AppPathNameMatchCondition "+Ps(profile.ExecutablePattern)+" -DSCPAction "+profile.DscpValue+" -NetworkProfile All -IPProtocolMatchCondition Both -Precedence 127 | Out-Null":"Remove-NetQosPolicy -PolicyStore localhost -Name "+Ps(name)+" -Confirm:$false",30000); if(QosOwnership.Read(profile)!=enabled)throw new IOException("QoS policy readback failed."); }
}
