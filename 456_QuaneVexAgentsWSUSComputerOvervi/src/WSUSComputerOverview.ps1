# WSUS computer overview with the UpdateServices module: last synchronisation (local time) and its
# result, and per computer its report/sync times (UTC, as WSUS keeps them), role and update counts.
# Prints the QuaneVex API JSON: extraData.wsusInfo[0] {SyncDate, SyncState, SyncErr},
# basicCmpInfo {Id, FullDomainName, LastRepTime, LastSyncTime, ComputerRole}, cmpUpdInfo {Id, Failed,
# Installed, NotApplicableCount, NotInstalled, Downloaded, UnknownCount}. Times are MM/dd/yyyy HH:mm:ss.
function D($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) }

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    $wsus = Get-WsusServer
    $sync = $wsus.GetSubscription().GetLastSynchronizationInfo()
    $data.wsusInfo = @(@{ SyncDate = (D $sync.StartTime.ToLocalTime()); SyncState = "$($sync.Result)"; SyncErr = "$($sync.Error) $($sync.ErrorText)".Trim() })
    $computers = @(Get-WsusComputer -UpdateServer $wsus -All | Where-Object { $_.FullDomainName })
    $data.basicCmpInfo = @($computers | ForEach-Object {
        @{ Id = "$($_.Id)"; FullDomainName = "$($_.FullDomainName)"; LastRepTime = (D $_.LastReportedStatusTime); LastSyncTime = (D $_.LastSyncTime); ComputerRole = "$($_.ComputerRole)" } })
    $data.cmpUpdInfo = @($computers | ForEach-Object {
        $s = $_.GetUpdateInstallationSummary()
        @{ Id = "$($_.Id)"; Failed = "$($s.FailedCount)"; Installed = "$($s.InstalledCount)"; NotApplicableCount = "$($s.NotApplicableCount)"
           NotInstalled = "$($s.NotInstalledCount)"; Downloaded = "$($s.DownloadedCount)"; UnknownCount = "$($s.UnknownCount)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
