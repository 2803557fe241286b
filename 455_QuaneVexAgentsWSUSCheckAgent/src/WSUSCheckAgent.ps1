# WSUS check with the UpdateServices module: critical updates not approved, computers not reported
# for 30 days, computers with failed updates, computers waiting for a reboot, approved critical
# updates still needed, computers in "Unassigned Computers".
# Prints the QuaneVex API JSON: extraData.<test>Cnt [{Count}] and <test>Dat lists for critNotApp,
# missComp, failComp, rebootComp/rebComp, notInstal/notInstall and unassComp.
function Updates($list) { @($list | ForEach-Object { @{ Title = "$($_.Update.Title)"; State = "$($_.Approved), needed by $($_.ComputersNeedingThisUpdate) computer(s)" } }) }
function Computers($list, [string]$countName) {
    @($list | Where-Object { $_.FullDomainName } | ForEach-Object {
        $h = @{ fulldom = "$($_.FullDomainName)"; ip = "$($_.IPAddress)" }
        if ($countName -eq 'failCnt') { $h.failCnt = "$($_.GetUpdateInstallationSummary().FailedCount)" }
        if ($countName -eq 'pCount') { $h.pCount = "$($_.GetUpdateInstallationSummary().InstalledPendingRebootCount)" }
        $h })
}

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    $wsus = Get-WsusServer
    $sets = @{
        critNotApp = @(Updates (Get-WsusUpdate -UpdateServer $wsus -Classification Critical -Approval Unapproved -Status Needed))
        missComp   = @(Computers (Get-WsusComputer -UpdateServer $wsus -ToLastReportedStatusTime (Get-Date).AddDays(-30)))
        failComp   = @(Computers (Get-WsusComputer -UpdateServer $wsus -ComputerUpdateStatus Failed) 'failCnt')
        rebootComp = @(Computers (Get-WsusComputer -UpdateServer $wsus -IncludedInstallationStates InstalledPendingReboot) 'pCount')
        notInstal  = @(Updates (Get-WsusUpdate -UpdateServer $wsus -Classification Critical -Approval Approved -Status FailedOrNeeded))
        unassComp  = @(Computers (Get-WsusComputer -UpdateServer $wsus -ComputerTargetGroups 'Unassigned Computers'))
    }
    foreach ($k in $sets.Keys) { $data["${k}Cnt"] = @(@{ Count = "$($sets[$k].Count)" }) }
    $data.critNotAppDat = $sets.critNotApp; $data.missCompDat = $sets.missComp; $data.failCompDat = $sets.failComp
    $data.rebCompDat = $sets.rebootComp; $data.notInstallDat = $sets.notInstal; $data.unassCompDat = $sets.unassComp
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
