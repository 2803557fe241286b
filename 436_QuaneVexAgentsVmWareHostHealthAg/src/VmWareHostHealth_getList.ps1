# Lists the ESXi hosts of a vCenter or ESXi server.
# Prints the QuaneVex API result; extraData.Hosts: [{Name, OverallStatus}].
param($server, $username, $password)
try {
    Add-Type -Path (Join-Path $PSScriptRoot '..\QuaneVex.PowerShell.API.dll')
    Connect-VIServer -Server $server -User $username -Password ([QuaneVex.PowerShell.API.PowerShellAPI]::Decrypt($password)) -ErrorAction Stop | Out-Null
    $hosts = @(Get-VMHost | Select-Object Name, @{ n = 'OverallStatus'; e = { "$($_.ExtensionData.OverallStatus)" } })
    Disconnect-VIServer -Server $server -Confirm:$false
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ Hosts = $hosts } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
