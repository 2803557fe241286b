# Snapshots of all virtual machines, run in the connected PowerCLI shell.
# Prints the QuaneVex API result; extraData: snaps [{vm, name, created (MM/dd/yyyy HH:mm:ss), sizeInMB}],
# vmInfo [{name, folder}].
try {
    $vms = @(Get-VM)
    $snaps = @($vms | Get-Snapshot | ForEach-Object {
        @{
            vm = $_.VM.Name
            name = $_.Name
            created = $_.Created.ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture)
            sizeInMB = [Math]::Round($_.SizeMB, 2)
        }
    })
    $vmInfo = @($vms | Select-Object @{ n = 'name'; e = { $_.Name } }, @{ n = 'folder'; e = { $_.Folder.Name } })
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ snaps = $snaps; vmInfo = $vmInfo } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
