# Lists the virtual machines of a vCenter or ESXi server with their folders; the password comes in plain.
# Prints the QuaneVex API result; extraData.vmInfo: [{name, folder}].
param($server, $username, $password)
try {
    Connect-VIServer -Server $server -User $username -Password $password -ErrorAction Stop | Out-Null
    $vmInfo = @(Get-VM | Select-Object @{ n = 'name'; e = { $_.Name } }, @{ n = 'folder'; e = { $_.Folder.Name } })
    Disconnect-VIServer -Server $server -Confirm:$false
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ vmInfo = $vmInfo } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
