# Manifest of the Windows cmdlet stand-in module (see WinHost.psm1); it lets PowerShell load the
# module automatically when the program calls one of these cmdlets.
@{
    RootModule        = 'WinHost.psm1'
    ModuleVersion     = '1.0.0'
    GUID              = '4b9f1d2e-7a53-4c61-9e08-2d6f3a1b5c77'
    Description       = 'Stand-in for the Windows NetAdapter, NetTCPIP, DnsClient, NetQos and System Restore cmdlets.'
    FunctionsToExport = @('Get-NetAdapter', 'Restart-NetAdapter', 'Get-NetAdapterBinding', 'Set-NetAdapterBinding', 'Get-NetIPInterface', 'Set-NetIPInterface',
        'Get-DnsClientServerAddress', 'Set-DnsClientServerAddress', 'New-NetIPAddress', 'Set-NetIPAddress', 'Remove-NetIPAddress', 'Get-NetQosPolicy',
        'New-NetQosPolicy', 'Remove-NetQosPolicy', 'Get-NetTCPSetting', 'Get-ComputerRestorePoint', 'Checkpoint-Computer')
    CmdletsToExport   = @()
    AliasesToExport   = @()
}
