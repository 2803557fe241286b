# RDS farm load: for every session collection, its user sessions with the session host they run on.
# Prints the QuaneVex API JSON: extraData.rdpSessColl, each {Name, users: [{ts, username}]}.
$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    Import-Module RemoteDesktop
    $data.rdpSessColl = @(foreach ($c in @(Get-RDSessionCollection)) {
        @{ Name = "$($c.CollectionName)"
           users = @(Get-RDUserSession -CollectionName $c.CollectionName | ForEach-Object { @{ ts = "$($_.HostServer)"; username = "$($_.UserName)" } }) } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
