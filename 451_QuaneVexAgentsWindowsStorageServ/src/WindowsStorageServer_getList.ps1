# Lists the Storage Spaces pools (with primordial ones when -primordial 1), physical and virtual
# disks for the agent's selection lists.
# Prints the QuaneVex API JSON: extraData.Pools {name, status, poolID}, Physicals {name, status}, Virtual {name, status}.
param([int]$primordial = 1)

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    $pools = @(Get-StoragePool)
    if ($primordial -ne 1) { $pools = @($pools | Where-Object { -not $_.IsPrimordial }) }
    $data.Pools = @($pools | ForEach-Object { @{ name = "$($_.FriendlyName)"; status = "$($_.OperationalStatus)"; poolID = "$($_.UniqueId)" } })
    $data.Physicals = @(Get-PhysicalDisk | ForEach-Object { @{ name = "$($_.FriendlyName)"; status = "$($_.OperationalStatus)" } })
    $data.Virtual = @(Get-VirtualDisk | ForEach-Object { @{ name = "$($_.FriendlyName)"; status = "$($_.OperationalStatus)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
