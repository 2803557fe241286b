# Hardware health of one ESXi host, run in the connected PowerCLI shell.
# Prints the QuaneVex API result; extraData: version [{esx, vcenter}], overallInfo [{Name, OverallStatus}],
# HardwareSensors [{Name, Status, Summary, sensorType}], CPUSensors, MemorySensors, StorageSensors [{Name, Status, Summary}],
# HostbusAdapters [{Name, Device, Status}], SCSILun [{Name, Status}], Lun [{Name, Status, PathState}].
param($hostname)
try {
    $vmHost = Get-VMHost -Name $hostname -ErrorAction Stop | Select-Object -First 1
    $health = $vmHost.ExtensionData.Runtime.HealthSystemRuntime
    $status = 'Name', @{ n = 'Status'; e = { "$($_.Status.Key)" } }, @{ n = 'Summary'; e = { "$($_.Status.Summary)" } }
    $vcenter = ''
    if ($global:DefaultVIServer.ProductLine -eq 'vpx') { $vcenter = "$($global:DefaultVIServer.Version) Build $($global:DefaultVIServer.Build)" }
    $data = @{
        version = @(@{ esx = "$($vmHost.Version) Build $($vmHost.Build)"; vcenter = $vcenter })
        overallInfo = @(@{ Name = $vmHost.Name; OverallStatus = "$($vmHost.ExtensionData.OverallStatus)" })
        HardwareSensors = @($health.SystemHealthInfo.NumericSensorInfo | Select-Object Name, @{ n = 'Status'; e = { "$($_.HealthState.Key)" } }, @{ n = 'Summary'; e = { "$($_.HealthState.Summary)" } }, @{ n = 'sensorType'; e = { "$($_.SensorType)" } })
        CPUSensors = @($health.HardwareStatusInfo.CpuStatusInfo | Select-Object $status)
        MemorySensors = @($health.HardwareStatusInfo.MemoryStatusInfo | Select-Object $status)
        StorageSensors = @($health.HardwareStatusInfo.StorageStatusInfo | Select-Object $status)
        HostbusAdapters = @(Get-VMHostHba -VMHost $vmHost | Select-Object @{ n = 'Name'; e = { $_.Model } }, Device, @{ n = 'Status'; e = { "$($_.Status)" } })
        SCSILun = @(Get-ScsiLun -VmHost $vmHost | Select-Object @{ n = 'Name'; e = { $_.ExtensionData.DisplayName } }, @{ n = 'Status'; e = { "$($_.ExtensionData.OperationalState[0])" } })
        Lun = @(Get-ScsiLun -VmHost $vmHost -LunType disk | Get-ScsiLunPath | Select-Object Name, @{ n = 'Status'; e = { "$($_.State)" } }, @{ n = 'PathState'; e = { "$($_.ExtensionData.PathState)" } })
    }
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = $data } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
