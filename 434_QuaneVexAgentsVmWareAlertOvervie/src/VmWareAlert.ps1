# Triggered alarms of one host or VM (isHost 1/0), or of the whole inventory (isTopLevel 1),
# run in the connected PowerCLI shell.
# Prints the QuaneVex API result; extraData: version [{esx, vcenter}],
# triggeredAlarms [{name, description, source, OverallStatus, ack, time}].
param($name, $isHost = 1, $isTopLevel = 0)
try {
    if ($isTopLevel -eq 1) {
        $views = @(Get-View (Get-View ServiceInstance).Content.RootFolder)
        $hosts = @(Get-VMHost)
    } elseif ($isHost -eq 1) {
        $hosts = @(Get-VMHost -Name $name -ErrorAction Stop)
        $views = @($hosts.ExtensionData)
    } else {
        $views = @((Get-VM -Name $name -ErrorAction Stop).ExtensionData)
        $hosts = @()
    }
    $vcenter = ''
    if ($global:DefaultVIServer.ProductLine -eq 'vpx') { $vcenter = "$($global:DefaultVIServer.Version) Build $($global:DefaultVIServer.Build)" }
    $esx = ($hosts | ForEach-Object { "$($_.Version) Build $($_.Build)" } | Select-Object -Unique) -join ', '
    $alarms = @($views.TriggeredAlarmState | Where-Object { $_ } | ForEach-Object {
        $alarm = Get-View $_.Alarm
        @{
            name = $alarm.Info.Name
            description = $alarm.Info.Description
            source = (Get-View $_.Entity -Property Name).Name
            OverallStatus = "$($_.OverallStatus)"
            ack = [bool]$_.Acknowledged
            time = $_.Time.ToString('o')
        }
    })
    $data = @{ version = @(@{ esx = $esx; vcenter = $vcenter }); triggeredAlarms = $alarms }
    'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + (@{ scriptStatus = 'OK'; message = ''; extraData = $data } | ConvertTo-Json -Depth 5 -Compress)
} catch {
    $_ | Out-String
}
