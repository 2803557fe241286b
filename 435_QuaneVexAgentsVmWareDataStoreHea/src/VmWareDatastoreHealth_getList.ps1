# Lists the datastores of a vCenter or ESXi server.
# Prints the QuaneVex API result; extraData.datastores: [{Name, Id, FreeSpaceMB, CapacityMB}].
param($server, $username, $password)
try {
    Add-Type -Path (Join-Path $PSScriptRoot '..\QuaneVex.PowerShell.API.dll')
    Connect-VIServer -Server $server -User $username -Password ([QuaneVex.PowerShell.API.PowerShellAPI]::Decrypt($password)) -ErrorAction Stop | Out-Null
    $datastores = @(Get-Datastore | Select-Object Name, Id, FreeSpaceMB, CapacityMB)
    Disconnect-VIServer -Server $server -Confirm:$false
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ datastores = $datastores } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
