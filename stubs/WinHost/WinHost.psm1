# Stand-in for the Windows-only networking cmdlets the program calls (NetAdapter, NetTCPIP,
# DnsClient, NetQos, NetTCPSetting and System Restore). They act on the sandbox's one Ethernet
# adapter ($env:WINHOST_IFNAME, reported with the Windows identity $env:WINHOST_GUID) and keep what
# Windows would keep in $env:WINHOST_STATE: winhost.json for bindings, DNS, QoS policies, DHCP,
# static addresses, the persistent MTU and restore points; tcp.json (shared with netsh.exe) for the
# TCP template. The active MTU, added addresses and adapter restarts are applied to the real
# sandbox interface, and DNS servers are written to the adapter's NameServer value in Mono's
# registry, as Windows does.

$script:StateFile = Join-Path $env:WINHOST_STATE 'winhost.json'
$script:TcpFile = Join-Path $env:WINHOST_STATE 'tcp.json'
$script:IfName = $env:WINHOST_IFNAME

function Get-WinHostState {
    $state = if (Test-Path $script:StateFile) { Get-Content -Raw $script:StateFile | ConvertFrom-Json -AsHashtable } else { @{} }
    foreach ($pair in @{ bindings = @{ ms_tcpip = $true; ms_tcpip6 = $true }; persistentMtu = 1500; dhcp = 'Enabled'; dns = @(); addresses = @(); qos = @(); restorePoints = @() }.GetEnumerator()) {
        if (-not $state.ContainsKey($pair.Key)) { $state[$pair.Key] = $pair.Value }
    }
    $state
}

function Save-WinHostState($State) {
    $State | ConvertTo-Json -Depth 6 | Set-Content -Path "$script:StateFile.tmp"
    Move-Item -Force "$script:StateFile.tmp" $script:StateFile
}

function Get-IfIndex { [int](Get-Content "/sys/class/net/$script:IfName/ifindex") }

function Assert-Interface([int]$InterfaceIndex) {
    if ($InterfaceIndex -ne (Get-IfIndex)) { throw "No matching MSFT_NetIPInterface objects found for InterfaceIndex $InterfaceIndex." }
}

function Invoke-Ip([string[]]$Arguments) {
    $output = & ip @Arguments 2>&1
    if ($LASTEXITCODE -ne 0) { throw "ip $($Arguments -join ' '): $output" }
}

function Get-NetAdapter {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name = '*', [switch]$IncludeHidden)
    $up = (Get-Content "/sys/class/net/$script:IfName/operstate") -eq 'up'
    $adapter = [pscustomobject]@{
        Name = 'Ethernet'; InterfaceAlias = 'Ethernet'; InterfaceDescription = 'Stand-in Gigabit Ethernet Adapter'
        InterfaceGuid = $env:WINHOST_GUID; ifIndex = Get-IfIndex; InterfaceIndex = Get-IfIndex
        Status = if ($up) { 'Up' } else { 'Disconnected' }; MacAddress = (Get-Content "/sys/class/net/$script:IfName/address").ToUpperInvariant().Replace(':', '-')
        LinkSpeed = '1 Gbps'
    }
    if ($Name | Where-Object { $adapter.Name -like $_ }) { $adapter } else { throw "No MSFT_NetAdapter objects found with property 'Name' equal to '$Name'." }
}

function Restart-NetAdapter {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Name)
    $null = Get-NetAdapter -Name $Name
    # The kernel drops an interface's routes when it goes down; Windows keeps them, so they are put back.
    $routes = @(& ip -o route show dev $script:IfName | Where-Object { $_ -notmatch 'proto kernel' })
    Invoke-Ip @('link', 'set', 'dev', $script:IfName, 'down')
    Invoke-Ip @('link', 'set', 'dev', $script:IfName, 'up')
    foreach ($route in $routes) { Invoke-Ip (@('route', 'replace') + ($route.Trim() -split '\s+') + @('dev', $script:IfName)) }
}

function Get-NetAdapterBinding {
    [CmdletBinding()]
    param([string]$Name = '*', [switch]$IncludeHidden, [string]$ComponentID)
    $adapter = Get-NetAdapter -Name $Name
    $state = Get-WinHostState
    foreach ($component in $state.bindings.Keys | Where-Object { -not $ComponentID -or $_ -eq $ComponentID }) {
        [pscustomobject]@{ Name = $adapter.Name; ComponentID = $component; DisplayName = if ($component -eq 'ms_tcpip6') { 'Internet Protocol Version 6 (TCP/IPv6)' } else { 'Internet Protocol Version 4 (TCP/IPv4)' }; Enabled = [bool]$state.bindings[$component] }
    }
}

function Set-NetAdapterBinding {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$Name = '*', [switch]$IncludeHidden, [Parameter(Mandatory)][string]$ComponentID, [Parameter(Mandatory)][bool]$Enabled)
    $null = Get-NetAdapter -Name $Name
    $state = Get-WinHostState
    if (-not $state.bindings.ContainsKey($ComponentID)) { throw "No MSFT_NetAdapterBindingSettingData objects found with property 'ComponentID' equal to '$ComponentID'." }
    $state.bindings[$ComponentID] = $Enabled
    Save-WinHostState $state
}

function Get-NetIPInterface {
    [CmdletBinding()]
    param([int]$InterfaceIndex = (Get-IfIndex), [string]$AddressFamily = 'IPv4', [string]$PolicyStore = 'ActiveStore')
    Assert-Interface $InterfaceIndex
    $state = Get-WinHostState
    $mtu = if ($PolicyStore -eq 'PersistentStore') { [int]$state.persistentMtu } else { [int](Get-Content "/sys/class/net/$script:IfName/mtu") }
    [pscustomobject]@{ InterfaceIndex = $InterfaceIndex; InterfaceAlias = 'Ethernet'; AddressFamily = $AddressFamily; NlMtuBytes = $mtu; Dhcp = $state.dhcp; ConnectionState = 'Connected'; PolicyStore = $PolicyStore }
}

function Set-NetIPInterface {
    [CmdletBinding(SupportsShouldProcess)]
    param([int]$InterfaceIndex = (Get-IfIndex), [string]$AddressFamily = 'IPv4', [string]$PolicyStore, [int]$NlMtuBytes, [ValidateSet('Enabled', 'Disabled')][string]$Dhcp)
    Assert-Interface $InterfaceIndex
    $state = Get-WinHostState
    if ($PSBoundParameters.ContainsKey('NlMtuBytes')) {
        if ($NlMtuBytes -lt 576 -or $NlMtuBytes -gt 9000) { throw "The parameter is incorrect: NlMtuBytes $NlMtuBytes." }
        if (-not $PolicyStore -or $PolicyStore -eq 'ActiveStore') { Invoke-Ip @('link', 'set', 'dev', $script:IfName, 'mtu', "$NlMtuBytes") }
        if (-not $PolicyStore -or $PolicyStore -eq 'PersistentStore') { $state.persistentMtu = $NlMtuBytes }
    }
    if ($Dhcp) { $state.dhcp = $Dhcp }
    Save-WinHostState $state
}

function Get-DnsClientServerAddress {
    [CmdletBinding()]
    param([int]$InterfaceIndex = (Get-IfIndex), [string]$AddressFamily = 'IPv4')
    Assert-Interface $InterfaceIndex
    [pscustomobject]@{ InterfaceIndex = $InterfaceIndex; InterfaceAlias = 'Ethernet'; AddressFamily = $AddressFamily; ServerAddresses = [string[]]@((Get-WinHostState).dns) }
}

function Set-DnsClientServerAddress {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(ValueFromPipelineByPropertyName)][int]$InterfaceIndex = (Get-IfIndex), [string[]]$ServerAddresses, [switch]$ResetServerAddresses)
    process {
        Assert-Interface $InterfaceIndex
        if (-not $ResetServerAddresses -and -not $ServerAddresses) { throw 'Specify -ServerAddresses or -ResetServerAddresses.' }
        foreach ($address in $ServerAddresses) {
            $parsed = $null
            if (-not [System.Net.IPAddress]::TryParse($address, [ref]$parsed)) { throw "The address $address is not valid." }
        }
        $state = Get-WinHostState
        $state.dns = @()
        if (-not $ResetServerAddresses) { $state.dns = @($ServerAddresses) }
        Save-WinHostState $state
        Set-MonoRegistryString "system/currentcontrolset/services/tcpip/parameters/interfaces/$($env:WINHOST_GUID.ToLowerInvariant())" 'NameServer' ($state.dns -join ',')
    }
}

# Mono keeps each registry key as a folder holding values.xml, its folder names lower-cased.
function Set-MonoRegistryString([string]$Key, [string]$ValueName, [string]$Value) {
    $folder = Join-Path (Join-Path $env:MONO_REGISTRY_PATH 'LocalMachine') $Key
    $file = Join-Path $folder 'values.xml'
    $null = New-Item -ItemType Directory -Force -Path $folder
    [xml]$xml = if (Test-Path $file) { Get-Content -Raw $file } else { '<values></values>' }
    $node = $xml.values.ChildNodes | Where-Object { $_.name -eq $ValueName }
    if (-not $node) {
        $node = $xml.CreateElement('value')
        $node.SetAttribute('name', $ValueName)
        $null = $xml.DocumentElement.AppendChild($node)
    }
    $node.SetAttribute('type', 'string')
    $node.InnerText = $Value
    $xml.Save($file)
}

function New-NetIPAddress {
    [CmdletBinding(SupportsShouldProcess)]
    param([int]$InterfaceIndex = (Get-IfIndex), [Parameter(Mandatory)][string]$IPAddress, [byte]$PrefixLength = 24, [bool]$SkipAsSource, [string]$PolicyStore, [string]$DefaultGateway)
    Assert-Interface $InterfaceIndex
    $state = Get-WinHostState
    if ($state.addresses | Where-Object { $_.IPAddress -eq $IPAddress }) { Write-Error "Instance $IPAddress already exists."; return }
    Invoke-Ip @('address', 'add', "$IPAddress/$PrefixLength", 'dev', $script:IfName)
    $state.addresses = @($state.addresses) + @(@{ IPAddress = $IPAddress; PrefixLength = $PrefixLength })
    $state.dhcp = 'Disabled'
    Save-WinHostState $state
    [pscustomobject]@{ IPAddress = $IPAddress; InterfaceIndex = $InterfaceIndex; PrefixLength = $PrefixLength; AddressFamily = 'IPv4' }
}

function Set-NetIPAddress {
    [CmdletBinding(SupportsShouldProcess)]
    param([int]$InterfaceIndex = (Get-IfIndex), [Parameter(Mandatory)][string]$IPAddress, [byte]$PrefixLength)
    Assert-Interface $InterfaceIndex
    $state = Get-WinHostState
    $entry = $state.addresses | Where-Object { $_.IPAddress -eq $IPAddress }
    if (-not $entry) { throw "No MSFT_NetIPAddress objects found with property 'IPAddress' equal to '$IPAddress'." }
    if ($PrefixLength -and $entry.PrefixLength -ne $PrefixLength) {
        Invoke-Ip @('address', 'del', "$IPAddress/$($entry.PrefixLength)", 'dev', $script:IfName)
        Invoke-Ip @('address', 'add', "$IPAddress/$PrefixLength", 'dev', $script:IfName)
        $entry.PrefixLength = $PrefixLength
        Save-WinHostState $state
    }
}

function Remove-NetIPAddress {
    [CmdletBinding(SupportsShouldProcess)]
    param([int]$InterfaceIndex = (Get-IfIndex), [string]$AddressFamily = 'IPv4', [string]$IPAddress)
    Assert-Interface $InterfaceIndex
    $state = Get-WinHostState
    $removed = @($state.addresses | Where-Object { -not $IPAddress -or $_.IPAddress -eq $IPAddress })
    if (-not $removed) { Write-Error 'No MSFT_NetIPAddress objects found.'; return }
    foreach ($entry in $removed) { Invoke-Ip @('address', 'del', "$($entry.IPAddress)/$($entry.PrefixLength)", 'dev', $script:IfName) }
    $state.addresses = @($state.addresses | Where-Object { $removed.IPAddress -notcontains $_.IPAddress })
    Save-WinHostState $state
}

function Get-NetQosPolicy {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name = '*', [string]$PolicyStore = 'localhost')
    (Get-WinHostState).qos | Where-Object { $_.Name -like $Name } | ForEach-Object { [pscustomobject]$_ }
}

function New-NetQosPolicy {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$PolicyStore = 'localhost', [string]$AppPathNameMatchCondition = '',
        [ValidateRange(0, 63)][int]$DSCPAction = -1, [ValidateSet('All', 'Domain', 'Private', 'Public')][string]$NetworkProfile = 'All',
        [ValidateSet('Both', 'TCP', 'UDP')][string]$IPProtocolMatchCondition = 'Both', [ValidateRange(0, 255)][int]$Precedence = 127)
    $state = Get-WinHostState
    if ($state.qos | Where-Object { $_.Name -eq $Name }) { throw "A QoS policy named '$Name' already exists." }
    $policy = [ordered]@{
        Name = $Name; Owner = 'Group Policy (Machine)'; NetworkProfile = $NetworkProfile; Precedence = $Precedence; AppPathNameMatchCondition = $AppPathNameMatchCondition
        IPProtocolMatchCondition = $IPProtocolMatchCondition; TemplateMatchCondition = 'None'; UserMatchCondition = ''; NetDirectPortMatchCondition = 0
        IPPortMatchCondition = 0; IPSrcPrefixMatchCondition = ''; IPSrcPortStartMatchCondition = 0; IPSrcPortEndMatchCondition = 0
        IPDstPrefixMatchCondition = ''; IPDstPortStartMatchCondition = 0; IPDstPortEndMatchCondition = 0; URIMatchCondition = ''
        URIRecursiveMatchCondition = $false; DSCPAction = $DSCPAction; PriorityValue8021Action = -1; MinBandwidthWeightAction = 0; ThrottleRateAction = 0
    }
    $state.qos = @($state.qos) + @($policy)
    Save-WinHostState $state
    [pscustomobject]$policy
}

function Remove-NetQosPolicy {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$PolicyStore = 'localhost')
    $state = Get-WinHostState
    if (-not ($state.qos | Where-Object { $_.Name -eq $Name })) { throw "No MSFT_NetQosPolicySettingData objects found with property 'Name' equal to '$Name'." }
    $state.qos = @($state.qos | Where-Object { $_.Name -ne $Name })
    Save-WinHostState $state
}

function Get-NetTCPSetting {
    [CmdletBinding()]
    param([string]$SettingName = 'Internet')
    if ($SettingName -ne 'Internet') { throw "No MSFT_NetTCPSetting objects found with property 'SettingName' equal to '$SettingName'." }
    $tcp = @{ congestionprovider = 'cubic'; minrto = '300'; heuristics = 'disabled'; hystart = 'enabled'; rack = 'enabled' }
    if (Test-Path $script:TcpFile) { (Get-Content -Raw $script:TcpFile | ConvertFrom-Json -AsHashtable).GetEnumerator() | ForEach-Object { $tcp[$_.Key] = $_.Value } }
    $title = { param($v) (Get-Culture).TextInfo.ToTitleCase($v) }
    [pscustomobject]@{
        SettingName = 'Internet'; CongestionProvider = $tcp.congestionprovider.ToUpperInvariant(); MinRtoMs = [int]$tcp.minrto
        ScalingHeuristics = & $title $tcp.heuristics; HyStart = & $title $tcp.hystart; Rack = & $title $tcp.rack
        AutoTuningLevelLocal = & $title $tcp.autotuninglevel; InitialRtoMs = [int]$tcp.initialrto
    }
}

function Get-ComputerRestorePoint {
    [CmdletBinding()]
    param()
    (Get-WinHostState).restorePoints | ForEach-Object { [pscustomobject]$_ }
}

function Checkpoint-Computer {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Description, [string]$RestorePointType = 'APPLICATION_INSTALL')
    $state = Get-WinHostState
    $next = [int](1 + (@($state.restorePoints | ForEach-Object { [int]$_.SequenceNumber }) + 0 | Measure-Object -Maximum).Maximum)
    $state.restorePoints = @($state.restorePoints) + @([ordered]@{ SequenceNumber = $next; Description = $Description; RestorePointType = $RestorePointType; CreationTime = (Get-Date).ToString('o') })
    Save-WinHostState $state
}

Export-ModuleMember -Function Get-NetAdapter, Restart-NetAdapter, Get-NetAdapterBinding, Set-NetAdapterBinding, Get-NetIPInterface, Set-NetIPInterface,
    Get-DnsClientServerAddress, Set-DnsClientServerAddress, New-NetIPAddress, Set-NetIPAddress, Remove-NetIPAddress, Get-NetQosPolicy, New-NetQosPolicy,
    Remove-NetQosPolicy, Get-NetTCPSetting, Get-ComputerRestorePoint, Checkpoint-Computer
