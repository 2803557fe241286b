# Lists the RDS session collections with their current number of user sessions for the agent's selection list.
# Prints the QuaneVex API JSON: extraData.rdpSessColl, each {Name, UserCnt}.
$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    Import-Module RemoteDesktop
    $data.rdpSessColl = @(foreach ($c in @(Get-RDSessionCollection)) {
        @{ Name = "$($c.CollectionName)"; UserCnt = "$(@(Get-RDUserSession -CollectionName $c.CollectionName).Count)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
