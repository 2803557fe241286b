# Exchange backup check, run in the agent's Exchange shell: server info and, per mailbox and public
# folder database, the last full and last incremental backup (MM/dd/yyyy HH:mm:ss, empty if none).
# Prints the QuaneVex API JSON: extraData.serverInfo[0], extraData.DatabaseInfo[0].Mailboxes / .PublicFolders.
param([string]$servername)

function D($date) { if ($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) } else { '' } }
function Backups($dbs) { @(foreach ($db in $dbs) { @{ Name = "$($db.Name)"; LastFullBackup = (D $db.LastFullBackup); LastIncrementalBackupTime = (D $db.LastIncrementalBackup) } }) }

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $srv = Get-ExchangeServer -Identity $servername
    $si = New-Object 'System.Collections.Generic.Dictionary[string,string]'
    $si['roles'] = $si['Roles'] = "$($srv.ServerRole)"; $si['version'] = $si['Version'] = "$($srv.AdminDisplayVersion)"
    $data.serverInfo = @($si)
    $pub = @()
    if (Get-Command Get-PublicFolderDatabase -ErrorAction SilentlyContinue) { $pub = @(Backups (Get-PublicFolderDatabase -Server $servername -Status)) }
    $data.DatabaseInfo = @(@{ Mailboxes = @(Backups (Get-MailboxDatabase -Server $servername -Status)); PublicFolders = $pub })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
