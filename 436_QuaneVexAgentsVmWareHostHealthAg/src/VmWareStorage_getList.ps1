# Lists the storage health sensors of one ESXi host.
# Prints the QuaneVex API result; extraData.StorageSensors: [{Name, Status, Summary}].
param($server, $username, $password, $hostname)
try {
    Add-Type -Path (Join-Path $PSScriptRoot '..\QuaneVex.PowerShell.API.dll')
    Connect-VIServer -Server $server -User $username -Password ([QuaneVex.PowerShell.API.PowerShellAPI]::Decrypt($password)) -ErrorAction Stop | Out-Null
    $vmHost = Get-VMHost -Name $hostname -ErrorAction Stop | Select-Object -First 1
    $sensors = @($vmHost.ExtensionData.Runtime.HealthSystemRuntime.HardwareStatusInfo.StorageStatusInfo | Select-Object Name, @{ n = 'Status'; e = { "$($_.Status.Key)" } }, @{ n = 'Summary'; e = { "$($_.Status.Summary)" } })
    Disconnect-VIServer -Server $server -Confirm:$false
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ StorageSensors = $sensors } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
