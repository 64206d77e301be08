/*
 * Records and reverts machine-level network changes: whitelisted registry values, netsh TCP
 * globals and QoS policies named "FennoRio-" plus an id. WriteRegistry and SetTcp first pass
 * BackupService.Record the value they are about to replace, then change the setting, read it back
 * and throw if the result differs. Restore checks a snapshot, opens a pre-restore journal, and
 * replays its recovery entries newest first, collecting failures per entry instead of stopping.
 * QosOwnership reads a single policy through PowerShell and rejects it unless every field matches
 * the full expected definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;
public static class QosOwnership
{
    /// <summary>
    /// The full property set a policy must have to count as application-owned, where only the
    /// executable pattern and DSCP vary by profile. Read also builds its PowerShell query from
    /// these keys, so the key set decides both what is fetched and what is compared.
    /// </summary>
    internal static Dictionary<string, string> Expected(QosGameProfile profile)=>new(StringComparer.Ordinal)
    {
        ["AppPathNameMatchCondition"]=profile.ExecutablePattern,["DSCPAction"]=profile.DscpValue.ToString(),
        ["NetworkProfile"]="All",["Precedence"]="127",["IPProtocolMatchCondition"]="Both",
        ["TemplateMatchCondition"]="None",["UserMatchCondition"]="",["NetDirectPortMatchCondition"]="0",
        ["IPPortMatchCondition"]="0",["IPSrcPrefixMatchCondition"]="",["IPSrcPortStartMatchCondition"]="0",
        ["IPSrcPortEndMatchCondition"]="0",["IPDstPrefixMatchCondition"]="",["IPDstPortStartMatchCondition"]="0",
        ["IPDstPortEndMatchCondition"]="0",["URIMatchCondition"]="",["URIRecursiveMatchCondition"]="False",
        ["PriorityValue8021Action"]="-1",["MinBandwidthWeightAction"]="0",["ThrottleRateAction"]="0"};
    internal static void Validate(QosGameProfile profile,string json)
    {
        // JSON "null" deserializes to null and is reported as missing state.
        var owned=JsonSerializer.Deserialize<Dictionary<string,string>>(json)??throw new InvalidDataException("Missing QoS state.");
        // Keys present in the JSON but not in Expected are ignored. A missing key, or a value that
        // differs ignoring case, throws.
        foreach(var pair in Expected(profile))
        {
            if(!owned.TryGetValue(pair.Key,out var value)||!string.Equals(value,pair.Value,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Policy differs from the complete application-owned definition ("+pair.Key+"). It was not modified. Use Windows policy tools to review it.");
        }
    }
    /// <summary>
    /// Returns false when no policy has the name (empty output) and true when exactly one exists
    /// and matches. It throws if there are several, or if the one found differs from Expected.
    /// </summary>
    public static bool Read(QosGameProfile profile)
    {
        string selector="FennoRio-"+profile.Id;
        var selection=CommandRunner.Literal(selector);
        // Builds pairs such as "DSCPAction=[string]$p[0].DSCPAction" joined by ";", so every value
        // reaches the JSON as a string and fits Dictionary<string,string>.
        string properties=string.Join(";",Expected(profile).Keys.Select(k=>k+"=[string]$p[0]."+k));
        // Wrapping the pipeline in @() makes $p an array, so Count works for zero or one match as
        // well as many.
        string command="$p=@(Get-NetQosPolicy -PolicyStore localhost | Where-Object Name -eq "+selection+
            "); if ($p.Count -gt 1) { throw 'Ambiguous policy' }; if ($p.Count -eq 1) { @{"+properties+"} | ConvertTo-Json -Compress }";
        string json=CommandRunner.PowerShell(command,30_000);
        if(string.IsNullOrWhiteSpace(json))return false; Validate(profile,json); return true;
    }
}
public static class RecoveryService
{
    /// <summary>
    /// When set, these replace the real registry read and write. The whitelist check, backup record
    /// and readback still run around them.
    /// </summary>
    internal static Func<string,string,RecoveryEntry>? RegistryReader;
    internal static Action<string,string,object?,RegistryValueKind>? RegistryWriter;
    /// <summary>
    /// The only netsh TCP settings that can be read, set or restored.
    /// </summary>
    internal static readonly string[] TcpParameters=["autotuninglevel","rss","rsc","ecncapability","timestamps","initialrto","maxsynretransmissions","nonsackrttresiliency","congestionprovider","minrto","heuristics","fastopen","hystart","rack"];
    const string TcpPath="SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters";
    /// <summary>
    /// Subkeys under this root are accepted only as four-digit instance numbers such as "0007"; see
    /// ManagedRegistry.
    /// </summary>
    const string DriverRoot="SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}\\";
    internal static readonly string[] OffloadKeywords=["*IPChecksumOffloadIPv4","*TCPChecksumOffloadIPv4","*TCPChecksumOffloadIPv6","*UDPChecksumOffloadIPv4","*UDPChecksumOffloadIPv6","*LsoV2IPv4","*LsoV2IPv6"];
    /// <summary>
    /// Whitelist of registry path and value-name pairs. Paths are compared ignoring case, but most
    /// name lists use Contains, which is case-sensitive.
    /// </summary>
    private static bool ManagedRegistry(string path,string name)
    {
        if(Catalog.GlobalSettings.Any(s=>s.RegistryPath.Equals(path,StringComparison.OrdinalIgnoreCase)&&s.ValueName.Equals(name,StringComparison.OrdinalIgnoreCase)))return true;
        if(path.Equals(TcpPath,StringComparison.OrdinalIgnoreCase)&&new[]{"TcpWindowSize","GlobalMaxTcpWindowSize","EnableDCA","EnableTCPChimney"}.Contains(name))return true;
        // TcpPath.Length+12 skips "\Interfaces\" (12 characters). The remainder must be a bare
        // GUID, so deeper subkeys are rejected.
        if(path.StartsWith(TcpPath+"\\Interfaces\\",StringComparison.OrdinalIgnoreCase)&&Guid.TryParse(path[(TcpPath.Length+12)..],out _)&&new[]{"TcpWindowSize","TCPNoDelay","TcpAckFrequency","TcpDelAckTicks","MTU"}.Contains(name))return true;
        if(path.Equals("SYSTEM\\CurrentControlSet\\Services\\Dnscache\\Parameters",StringComparison.OrdinalIgnoreCase)&&new[]{"NegativeCacheTime","NetFailureCacheTime","MaxNegativeCacheTtl"}.Contains(name))return true;
        if(path.Equals("SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters",StringComparison.OrdinalIgnoreCase)&&name=="DisabledComponents")return true;
        // The prefix test is case-insensitive, but the path must then equal one of the two listed
        // strings exactly, case included.
        if(path.StartsWith("SOFTWARE\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_MAXCONNECTIONS",StringComparison.OrdinalIgnoreCase)&&
            new[]{"SOFTWARE\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_MAXCONNECTIONSPERSERVER",
            "SOFTWARE\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_MAXCONNECTIONSPER1_0SERVER"}.Contains(path)&&
            new[]{"explorer.exe","iexplore.exe"}.Contains(name))return true;
        // DriverRoot+"0007" passes; DriverRoot+"0007\Ndi" fails the regex.
        if(path.StartsWith(DriverRoot,StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(path[DriverRoot.Length..],@"^\d{4}$"))
        {
            if(Catalog.DriverTweaks.Any(t=>t.Keyword==name)||OffloadKeywords.Contains(name)||
                new[]{"PnPCapabilities","*EnergyEfficientEthernet","EnableGreenEthernet","EEELinkAdvertisement"}.Contains(name))return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects any recovery record that Restore could not replay exactly. Value length is capped at
    /// 4194304 characters.
    /// </summary>
    public static void Validate(RecoveryEntry? entry)
    {
        if(entry is null||entry.Target is null||entry.Name is null||entry.Value is null||entry.Value.Length>4194304)
            throw new InvalidDataException("Invalid recovery record.");
        bool safe=entry.Kind switch
        {
            "tcp"=>entry.Target=="global"&&TcpParameters.Contains(entry.Name)&&Regex.IsMatch(entry.Value,"^[a-zA-Z0-9]+$"),
            "registry"=>ManagedRegistry(entry.Target,entry.Name)&&(!entry.Exists||Enum.IsDefined(typeof(RegistryValueKind),entry.ValueKind))&&
                (!entry.Target.StartsWith(DriverRoot,StringComparison.OrdinalIgnoreCase)||Guid.TryParse(entry.AdapterId,out _)),
            "mtu"=>Guid.TryParse(entry.Target,out _),
            "wifi" or "ipv6" or "ipv4"=>Guid.TryParse(entry.Target,out _),
            "hosts"=>entry.Target=="hosts"&&entry.Name=="content",
            "dns"=>Guid.TryParse(entry.Target,out _),
            "qos"=>Catalog.QosProfiles.Any(p=>"FennoRio-"+p.Id==entry.Target)||Regex.IsMatch(entry.Target,@"^FennoRio-[a-zA-Z0-9_\-\.]+$"),
            _=>false
        };
        if(!safe)throw new InvalidDataException("Backup contains an unsupported recovery target.");
        // Decoding proves the JSON value parses for its kind; the result is discarded.
        if(entry.Kind=="registry"&&entry.Exists)_=DecodeRegistry(entry);
        // Example: "1500" in ActiveStore passes, while "9001" or "abc" throws.
        if(entry.Kind is "mtu"&&(entry.Name is not ("ActiveStore" or "PersistentStore")||
            !int.TryParse(entry.Value,out int mtu)||mtu is<576 or>9000))throw new InvalidDataException("Invalid MTU recovery value.");
        if(entry.Kind is "wifi"or"ipv6"or"ipv4"&&entry.Value is not ("True" or "False"))
            throw new InvalidDataException("Invalid switch recovery value.");
        // Hosts content is stored as Base64, and a bad encoding throws FormatException here.
        if(entry.Kind is "hosts"&&entry.Exists)_=Convert.FromBase64String(entry.Value);
        if(entry.Kind is "dns")
        {
            if(entry.Name is not ("automatic" or "static"))throw new InvalidDataException("Invalid DNS mode.");
            // Addresses are comma-separated IPv4 only. An empty value yields no entries and
            // passes, as for automatic mode.
            foreach(string value in entry.Value.Split(',',StringSplitOptions.RemoveEmptyEntries))
                if(!IPAddress.TryParse(value,out var ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new InvalidDataException("Invalid DNS address.");
        }
        // For a catalog profile, the saved DSCP must equal the profile's current value. Other
        // "FennoRio-" targets only need 0 to 63.
        if(entry.Kind is "qos"&&entry.Exists)
        {
            var profile=Catalog.QosProfiles.FirstOrDefault(p=>"FennoRio-"+p.Id==entry.Target);
            if(profile is not null&&entry.Value!=profile.DscpValue.ToString())throw new InvalidDataException("QoS backup value differs from the managed profile; exact recovery is unavailable.");
            // For a non-catalog target, "046" parses to 46 and passes. A catalog profile with DSCP
            // 46 would already have rejected it as a different string.
            if(!int.TryParse(entry.Value,out int dscp)||dscp is<0 or>63)throw new InvalidDataException("Invalid QoS DSCP value in recovery record.");
        }
    }

    /// <summary>
    /// Reverses CaptureRegistry's JSON serialization by kind, so DWord "1" becomes int 1. Any other
    /// kind, such as Unknown, throws.
    /// </summary>
    private static object? DecodeRegistry(RecoveryEntry entry)=>(RegistryValueKind)entry.ValueKind switch
    {
        RegistryValueKind.DWord=>JsonSerializer.Deserialize<int>(entry.Value), RegistryValueKind.QWord=>JsonSerializer.Deserialize<long>(entry.Value),
        RegistryValueKind.String or RegistryValueKind.ExpandString=>JsonSerializer.Deserialize<string>(entry.Value)??"",
        RegistryValueKind.MultiString=>JsonSerializer.Deserialize<string[]>(entry.Value)??[],
        RegistryValueKind.Binary or RegistryValueKind.None=>JsonSerializer.Deserialize<byte[]>(entry.Value)??[],
        _=>throw new InvalidDataException("Unsupported registry type.")
    };
    public static RecoveryEntry CaptureRegistry(string path,string name)
    {
        // Even with RegistryReader set, only whitelisted targets can be captured.
        if(!ManagedRegistry(path,name))throw new InvalidOperationException("Unmanaged registry target: "+name);
        if(RegistryReader is not null)return RegistryReader(path,name);
        using var key=Registry.LocalMachine.OpenSubKey(path);
        // A missing key or value gives Exists false, an empty Value and ValueKind 0.
        bool exists=key?.GetValueNames().Contains(name,StringComparer.OrdinalIgnoreCase)==true;
        // DoNotExpandEnvironmentNames keeps ExpandString text unexpanded, so a restore writes back
        // the stored text, not the expanded one.
        object? value=exists?key!.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames):null;
        // For driver subkeys the adapter's NetCfgInstanceId is saved, so Restore can find the
        // subkey even if its instance number changes.
        string adapterId=path.StartsWith(DriverRoot,StringComparison.OrdinalIgnoreCase)?key?.GetValue("NetCfgInstanceId")?.ToString()??"":"";
        return new("registry",path,name,exists?JsonSerializer.Serialize(value):"",exists,exists?(int)key!.GetValueKind(name):0,adapterId);
    }
    /// <summary>
    /// A null value deletes the registry value. The original is recorded before writing, so a
    /// failed readback still leaves a recovery record.
    /// </summary>
    public static void WriteRegistry(string path,string name,object? value,RegistryValueKind kind=RegistryValueKind.DWord)
    {
        BackupService.Record(CaptureRegistry(path,name));
        if(RegistryWriter is not null)RegistryWriter(path,name,value,kind);
        else{using var key=Registry.LocalMachine.CreateSubKey(path,true);if(value is null)key.DeleteValue(name,false);else key.SetValue(name,value,kind);}
        var observed=CaptureRegistry(path,name);
        // Readback must match both kind and serialized value. Writing int 1 as DWord must read
        // back as kind DWord with value "1".
        if(value is null? observed.Exists:!(observed.Exists&&observed.ValueKind==(int)kind&&observed.Value==JsonSerializer.Serialize(value)))
            throw new IOException("Registry readback failed for "+name);
    }

    public static string ReadTcp(string parameter)
    {
        if(!TcpParameters.Contains(parameter))throw new NotSupportedException("Unsupported TCP setting: "+parameter);
        string value=TcpInspection.Read()[parameter];
        // "Unavailable" from TcpInspection means the setting cannot be captured, so nothing is
        // recorded or changed.
        if(value=="Unavailable")throw new NotSupportedException("Unable to capture TCP setting: "+parameter);
        return value;
    }
    public static void SetTcp(string parameter,string value)
    {
        if(!TcpParameters.Contains(parameter)||!Regex.IsMatch(value,"^[a-zA-Z0-9]+$"))throw new InvalidDataException("Invalid TCP parameter.");
        // The current value is read and recorded before netsh runs, so an unreadable setting is
        // never changed.
        string original=ReadTcp(parameter);
        BackupService.Record(new("tcp","global",parameter,original,true,0,""));
        // Example: "rack" with "enabled" becomes "interface tcp set supplemental template=internet
        // rack=enabled".
        string arguments=parameter switch
        {
            "heuristics"=>"interface tcp set heuristics "+value,
            "congestionprovider" or "minrto" or "hystart" or "rack"=>"interface tcp set supplemental template=internet "+parameter+"="+value,
            _=>"interface tcp set global "+parameter+"="+value
        };
        NetworkService.RunCommand("netsh",arguments);
        string observed=ReadTcp(parameter);
        // The comparison ignores case, so "Enabled" read back matches a requested "enabled".
        if(!observed.Equals(value,StringComparison.OrdinalIgnoreCase))
            throw new IOException($"TCP readback differs: requested {value}, observed {observed}. Recovery was saved.");
    }

    public static string AdapterScript(string id)
    {
        if(!Guid.TryParse(id,out var guid))throw new InvalidDataException("Invalid adapter identity.");
        // Matches the adapter GUID in both braced ("B") and plain ("D") form. The script throws
        // unless exactly one adapter matches, and leaves it in $a for the script text appended
        // after it.
        return "$a = @(Get-NetAdapter -IncludeHidden | Where-Object { $_.InterfaceGuid -eq "+CommandRunner.Literal(guid.ToString("B"))+" -or $_.InterfaceGuid -eq "+CommandRunner.Literal(guid.ToString("D"))+" }); if ($a.Count -ne 1) { throw 'Adapter is missing or ambiguous' }; $a=$a[0]; ";
    }
    /// <summary>
    /// Single throws when no adapter, or more than one, has this name.
    /// </summary>
    public static string IdForName(string name)=>NetworkService.GetNetworkAdapters().Single(a=>a.Name==name).Id;

    public static void Restore(BackupSnapshot snapshot)
    {
        BackupService.Validate(snapshot);
        // Snapshots are only replayed on the computer whose name they carry, compared ignoring
        // case.
        if(!snapshot.MachineName.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Recovery is restricted to the original computer.");
        if(snapshot.Recovery.Count==0)throw new InvalidDataException("This backup has no reversible operations.");
        // The pre-restore snapshot and journal stay open until the method returns, so the writes
        // made during the replay can be recorded against them.
        using var journal=BackupService.BeginJournal(BackupService.CreateSnapshot(new Dictionary<string,string>(),"pre-restore"));
        List<string> failures=[];
        // Newest first, so if one value was changed twice, the earliest original is written last
        // and wins.
        foreach(var entry in snapshot.Recovery.AsEnumerable().Reverse())
        {
            try
            {
                switch(entry.Kind)
                {
                    case "registry":
                        // Driver entries are resolved through AdapterId, and the entry fails if
                        // that adapter is gone.
                        string target=entry.AdapterId.Length>0
                            ? NetworkService.FindDriverSubKey(entry.AdapterId)??throw new InvalidOperationException("Original adapter is missing.")
                            : entry.Target;
                        // Per-interface TCP paths are only restored while an adapter with that
                        // GUID still exists.
                        if(entry.AdapterId.Length==0&&entry.Target.StartsWith(TcpPath+"\\Interfaces\\",StringComparison.OrdinalIgnoreCase)&&
                            !NetworkService.GetNetworkAdapters().Any(a=>a.Id.Equals(entry.Target[(TcpPath.Length+12)..],StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidOperationException("Original adapter is missing.");
                        WriteRegistry(target,entry.Name,entry.Exists?DecodeRegistry(entry):null,(RegistryValueKind)entry.ValueKind);
                        break;
                    case "tcp":SetTcp(entry.Name,entry.Value);break;
                    // All other kinds (mtu, wifi, ipv4, ipv6, hosts, dns, qos) are handled by
                    // VerifiedOperations.Restore.
                    default:VerifiedOperations.Restore(entry);break;
                }
                BackupService.LogAudit("Restored "+entry.Kind+"/"+entry.Name);
            }
            catch(Exception ex){failures.Add(entry.Name+": "+ex.Message);}
        }
        // After every entry has been tried, all failures are reported together, one per line.
        if(failures.Count>0)throw new IOException("Restore incomplete. Successful changes have a pre-restore backup. "+string.Join(Environment.NewLine,failures));
    }
}
