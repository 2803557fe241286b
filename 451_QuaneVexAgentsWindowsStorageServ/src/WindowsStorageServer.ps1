# Storage Spaces check: storage subsystems, pools (primordial ones only with -primordial 1),
# physical and virtual disks with operational/health state, allocated and total size in bytes and
# percent used (with a '.' decimal point).
# Prints the QuaneVex API JSON: extraData.subsystems {name, status, health}, Pools {poolID, name, status,
# allSize, size, percentUsed}, Physicals {name, status, allSize, size, percentUsed, serialNumber},
# Virtual {name, status, allSize, size, percentUsed}.
param([int]$primordial = 0)

function Item($o, $extra) {
    $perc = 0
    if ($o.Size -gt 0) { $perc = [math]::Round(100 * $o.AllocatedSize / $o.Size, 2) }
    $h = @{ name = "$($o.FriendlyName)"; status = "$($o.OperationalStatus)"; allSize = "$($o.AllocatedSize)"; size = "$($o.Size)"
            percentUsed = $perc.ToString([Globalization.CultureInfo]::InvariantCulture) }
    foreach ($k in $extra.Keys) { $h[$k] = $extra[$k] }
    $h
}

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    $data.subsystems = @(Get-StorageSubSystem | ForEach-Object { @{ name = "$($_.FriendlyName)"; status = "$($_.OperationalStatus)"; health = "$($_.HealthStatus)" } })
    $pools = @(Get-StoragePool)
    if ($primordial -ne 1) { $pools = @($pools | Where-Object { -not $_.IsPrimordial }) }
    $data.Pools = @($pools | ForEach-Object { Item $_ @{ poolID = "$($_.UniqueId)" } })
    $data.Physicals = @(Get-PhysicalDisk | ForEach-Object { Item $_ @{ serialNumber = "$($_.SerialNumber)".Trim() } })
    $data.Virtual = @(Get-VirtualDisk | ForEach-Object { Item $_ @{} })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
