# Space and state of one datastore, run in the connected PowerCLI shell.
# Prints the QuaneVex API result; extraData.datastore: [{Name, FreeSpaceMB, CapacityMB, State}].
param($dname, $Id)
try {
    if ($Id) { $ds = Get-Datastore -Id $Id -ErrorAction Stop } else { $ds = Get-Datastore -Name $dname -ErrorAction Stop }
    $datastore = @($ds | Select-Object -First 1 Name, FreeSpaceMB, CapacityMB, @{ n = 'State'; e = { "$($_.State)" } })
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ datastore = $datastore } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
