# Health of one virtual machine, run in the connected PowerCLI shell.
# Prints the QuaneVex API result; extraData.vmInfo: [{Name, OverallStatus, PowerState}].
param($vmName, $Id)
try {
    if ($Id) { $vm = Get-VM -Id $Id -ErrorAction Stop } else { $vm = Get-VM -Name $vmName -ErrorAction Stop }
    $vmInfo = @($vm | Select-Object -First 1 Name, @{ n = 'OverallStatus'; e = { "$($_.ExtensionData.OverallStatus)" } }, @{ n = 'PowerState'; e = { "$($_.PowerState)" } })
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ vmInfo = $vmInfo } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
