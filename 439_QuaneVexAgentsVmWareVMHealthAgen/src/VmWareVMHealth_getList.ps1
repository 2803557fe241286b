# Lists the virtual machines of a vCenter or ESXi server.
# Prints the QuaneVex API result; extraData.vmInfo: [{Name, Id, PowerState}].
param($server, $username, $password)
try {
    Add-Type -Path (Join-Path $PSScriptRoot '..\QuaneVex.PowerShell.API.dll')
    Connect-VIServer -Server $server -User $username -Password ([QuaneVex.PowerShell.API.PowerShellAPI]::Decrypt($password)) -ErrorAction Stop | Out-Null
    $vms = @(Get-VM | Select-Object Name, Id, @{ n = 'PowerState'; e = { "$($_.PowerState)" } })
    Disconnect-VIServer -Server $server -Confirm:$false
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ vmInfo = $vms } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
