# Lists the WSUS computers with their update counts for the agent's selection list.
# Prints the QuaneVex API JSON: extraData.basicCmpInfo {Id, FullDomainName}, cmpUpdInfo {Id, Failed,
# Installed, NotApplicableCount, NotInstalled, Downloaded, UnknownCount}.
$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    $wsus = Get-WsusServer
    $computers = @(Get-WsusComputer -UpdateServer $wsus -All | Where-Object { $_.FullDomainName })
    $data.basicCmpInfo = @($computers | ForEach-Object {
        @{ Id = "$($_.Id)"; FullDomainName = "$($_.FullDomainName)" } })
    $data.cmpUpdInfo = @($computers | ForEach-Object {
        $s = $_.GetUpdateInstallationSummary()
        @{ Id = "$($_.Id)"; Failed = "$($s.FailedCount)"; Installed = "$($s.InstalledCount)"; NotApplicableCount = "$($s.NotApplicableCount)"
           NotInstalled = "$($s.NotInstalledCount)"; Downloaded = "$($s.DownloadedCount)"; UnknownCount = "$($s.UnknownCount)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
