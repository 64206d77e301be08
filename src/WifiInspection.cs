/*
 * Enumerates every WLAN interface through the native WLAN API and reads each one's BSS list into
 * WifiNetworkInfo entries by parsing unmanaged memory at fixed offsets, without connecting. Read
 * owns the handle and list lifetimes and calls ReadEntry for each record. ReadEntry uses Channel
 * to label the frequency. A failing interface only adds a warning; the scan throws only when
 * interfaces exist and none succeeded.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace FennoRio.TcpTweaker;

/// <summary>
/// InterfaceCount counts every enumerated interface, including ones that only produced a warning.
/// </summary>
public sealed record WifiScanResult(List<WifiNetworkInfo> Networks,List<string> Warnings,int InterfaceCount);
/// <summary>Native WLAN BSS inspection. This does not attach to a network.</summary>
public static class WifiInspection
{
    /// <summary>
    /// Stride between BSS records, also used to check that the declared entry count fits the
    /// buffer.
    /// </summary>
    internal const int BssEntrySize=360;
    [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint version,nint reserved,out uint negotiated,out nint handle);
    [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(nint handle,nint reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(nint handle,nint reserved,out nint list);
    [DllImport("wlanapi.dll")] private static extern uint WlanGetNetworkBssList(nint handle,ref Guid id,nint ssid,int type,[MarshalAs(UnmanagedType.Bool)] bool security,nint reserved,out nint list);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(nint memory);
    private static void Check(uint code){if(code!=0)throw new Win32Exception((int)code,"WLAN inspection failed: "+new Win32Exception((int)code).Message+". Check WLAN service, radio and Windows location permissions.");}
    public static WifiScanResult Read(CancellationToken cancellationToken=default)
    {
        // The interface list holds a count at offset 0, capped at 0–256, with 532-byte records
        // from offset 8, each starting with its GUID. A BSS list holds its total size at 0 and its
        // entry count at 4. It is rejected unless entries×360 fits in size−8, computed as long to
        // avoid overflow, so size 728 allows two entries. Results are deduplicated by SSID, BSSID
        // and channel, keeping the first.
        Check(WlanOpenHandle(2,0,out _,out nint handle));try{Check(WlanEnumInterfaces(handle,0,out nint list));try{int count=Marshal.ReadInt32(list);if(count<0||count>256)throw new InvalidDataException("Invalid WLAN interface list.");var networks=new List<WifiNetworkInfo>();var warnings=new List<string>();int completed=0;for(int i=0;i<count;i++){cancellationToken.ThrowIfCancellationRequested();Guid id=Marshal.PtrToStructure<Guid>(nint.Add(list,8+i*532));try{Check(WlanGetNetworkBssList(handle,ref id,0,3,false,0,out nint bss));try{int size=Marshal.ReadInt32(bss),entries=Marshal.ReadInt32(bss,4);if(size<8||entries<0||entries*(long)BssEntrySize>size-8)throw new InvalidDataException("Invalid WLAN BSS list.");for(int j=0;j<entries;j++)networks.Add(ReadEntry(nint.Add(bss,8+j*BssEntrySize)));completed++;}finally{WlanFreeMemory(bss);}}catch(Exception ex) when(ex is Win32Exception or InvalidDataException){warnings.Add(id+": "+ex.Message);}}if(count>0&&completed==0)throw new IOException(string.Join(Environment.NewLine,warnings));return new(networks.DistinctBy(n=>(n.Ssid,n.Bssid,n.Channel)).ToList(),warnings,count);}finally{WlanFreeMemory(list);}}finally{WlanCloseHandle(handle,0);}
    }
    internal static WifiNetworkInfo ReadEntry(nint entry)
    {
        // The SSID length at offset 0 is capped at 32 and its bytes start at 4. The BSSID is six
        // bytes at 40, the PHY type at 52 is mapped to a label or shown as "PHY n", and the
        // frequency in kHz is at 92.
        int length=Marshal.ReadInt32(entry);if(length<0||length>32)throw new InvalidDataException("Invalid SSID length.");byte[] ssid=new byte[length];Marshal.Copy(nint.Add(entry,4),ssid,0,length);byte[] bssid=new byte[6];Marshal.Copy(nint.Add(entry,40),bssid,0,6);uint khz=(uint)Marshal.ReadInt32(entry,92);int phy=Marshal.ReadInt32(entry,52);string mode=phy switch{4=>"802.11a",5=>"802.11b",6=>"802.11g",7=>"802.11n",8=>"802.11ac",10=>"802.11ax",11=>"802.11be",_=>"PHY "+phy};
        // Tests bit 4 of the 802.11 capability field at offset 88, the privacy bit that marks an
        // encrypted network.
        bool secured=(Marshal.ReadInt16(entry,88)&16)!=0;
        // Signal quality at offset 60 is clamped to 0–100. An empty SSID shows as "(Hidden SSID)",
        // and the BSSID is formatted as uppercase hex pairs joined by colons.
        return new(length==0?"(Hidden SSID)":Encoding.UTF8.GetString(ssid),string.Join(":",bssid.Select(b=>b.ToString("X2"))),Math.Clamp(Marshal.ReadInt32(entry,60),0,100),mode,Channel(khz),"Not inspected",secured?"Protected":"Open");
    }
    /// <summary>
    /// Divides kHz down to whole MHz. 2437 gives (2437−2407)/5 = 6 on 2.4 GHz, 5180 gives 36 on 5
    /// GHz, and 5955 gives 1 on 6 GHz. 2484 and 5935 are special-cased, and anything else is shown
    /// in MHz.
    /// </summary>
    internal static string Channel(uint khz){uint mhz=khz/1000;if(mhz==2484)return "14 (2.4 GHz)";if(mhz>=2412&&mhz<=2472)return $"{(mhz-2407)/5} (2.4 GHz)";if(mhz==5935)return "2 (6 GHz)";if(mhz>=5955&&mhz<=7115)return $"{(mhz-5950)/5} (6 GHz)";if(mhz>=5000&&mhz<5950)return $"{(mhz-5000)/5} (5 GHz)";return $"{mhz} MHz";}
}
