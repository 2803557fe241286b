# Lists the host bus adapters of one ESXi host.
# Prints the QuaneVex API result; extraData.HostbusAdapters: [{Name, Device, Status}].
param($server, $username, $password, $hostname)
try {
    Add-Type -Path (Join-Path $PSScriptRoot '..\QuaneVex.PowerShell.API.dll')
    Connect-VIServer -Server $server -User $username -Password ([QuaneVex.PowerShell.API.PowerShellAPI]::Decrypt($password)) -ErrorAction Stop | Out-Null
    $hbas = @(Get-VMHostHba -VMHost (Get-VMHost -Name $hostname -ErrorAction Stop) | Select-Object @{ n = 'Name'; e = { $_.Model } }, Device, @{ n = 'Status'; e = { "$($_.Status)" } })
    Disconnect-VIServer -Server $server -Confirm:$false
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ HostbusAdapters = $hbas } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
