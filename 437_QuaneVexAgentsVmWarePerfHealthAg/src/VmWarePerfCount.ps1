# Realtime samples of one counter (stat, e.g. cpu.usage.average) of a host or VM (isHost 1/0)
# over the last interval minutes, run in the connected PowerCLI shell.
# Prints the QuaneVex API result; extraData.statInfos: [{probe, Unit}].
param($interval = 5, $isHost = 1, $stat = 'cpu.usage.average', $name)
try {
    if ($isHost -eq 1) { $entity = Get-VMHost -Name $name -ErrorAction Stop } else { $entity = Get-VM -Name $name -ErrorAction Stop }
    $stats = Get-Stat -Entity $entity -Stat $stat -Realtime -Start (Get-Date).AddMinutes(-$interval) | Where-Object { $_.Instance -eq '' }
    $statInfos = @($stats | Select-Object @{ n = 'probe'; e = { $_.Value } }, Unit)
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = @{ statInfos = $statInfos } } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
