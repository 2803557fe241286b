# Exchange database check, run in the agent's Exchange shell: server info and, per mailbox and
# public folder database, mount state, last full backup, mailbox count, paths and sizes in bytes.
# Prints the QuaneVex API JSON: extraData.serverInfo[0], extraData.DatabaseInfo[0].Mailboxes / .PublicFolders.
param([int]$useRemote = 0, [string]$user, [string]$pass, [string]$domain, [string]$servername, [int]$skipSizeCalculation = 0)

function Unprotect([string]$b64) {
    Add-Type -AssemblyName System.Security
    $scope = [Security.Cryptography.DataProtectionScope]::CurrentUser
    $file = Join-Path $env:ProgramData 'QuaneVex\PowerShell\entropy.bin'
    $entropy = $null
    if (Test-Path $file) { $entropy = [Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String((Get-Content $file | Out-String).Trim()), $null, $scope) }
    [Text.Encoding]::UTF8.GetString([Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String($b64), $entropy, $scope))
}
function D($date) { if ($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) } else { '' } }

# File sizes and free drive space, measured on the Exchange server itself.
$measure = {
    param($edb, $log)
    $free = { param($p) "$((Get-WmiObject Win32_Volume | Where-Object { $_.Name -and "$p".StartsWith($_.Name, 'OrdinalIgnoreCase') } | Sort-Object { $_.Name.Length } | Select-Object -Last 1).FreeSpace)" }
    @{ EdbSize = "$((Get-Item $edb).Length)"; EdbDriveAvail = (& $free $edb); LogDriveAvail = (& $free $log)
       LogSize = "$((Get-ChildItem $log -Filter *.log | Measure-Object Length -Sum).Sum)" }
}

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $cred = $null
    if ($useRemote -eq 1) { $cred = New-Object Management.Automation.PSCredential("$domain\$user", (ConvertTo-SecureString (Unprotect $pass) -AsPlainText -Force)) }
    $srv = Get-ExchangeServer -Identity $servername
    $si = New-Object 'System.Collections.Generic.Dictionary[string,string]'
    $si['roles'] = $si['Roles'] = "$($srv.ServerRole)"; $si['version'] = $si['Version'] = "$($srv.AdminDisplayVersion)"
    $si['edition'] = "$($srv.Edition)"
    $data.serverInfo = @($si)
    $dbs = @{ Mailboxes = @(Get-MailboxDatabase -Server $servername -Status); PublicFolders = @() }
    if (Get-Command Get-PublicFolderDatabase -ErrorAction SilentlyContinue) { $dbs.PublicFolders = @(Get-PublicFolderDatabase -Server $servername -Status) }
    $info = @{}
    foreach ($kind in 'Mailboxes', 'PublicFolders') {
        $info[$kind] = @(foreach ($db in $dbs[$kind]) {
            $e = @{ Name = "$($db.Name)"; Mounted = "$($db.Mounted)"; MountedOnServer = "$($db.MountedOnServer)"; LastFullBackup = (D $db.LastFullBackup)
                    GUID = "$($db.Guid)"; EdbFilePath = "$($db.EdbFilePath)"; LogFolderPath = "$($db.LogFolderPath)"
                    MailBoxCount = ''; EdbSize = ''; EdbDriveAvail = ''; LogDriveAvail = ''; LogSize = '' }
            if ($kind -eq 'Mailboxes') { $e.MailBoxCount = "$(@(Get-Mailbox -Database $db.Identity -ResultSize Unlimited).Count)" }
            if ($skipSizeCalculation -ne 1) {
                try {
                    if ($cred) { $sizes = Invoke-Command -ComputerName $servername -Credential $cred -ScriptBlock $measure -ArgumentList $e.EdbFilePath, $e.LogFolderPath }
                    else { $sizes = & $measure $e.EdbFilePath $e.LogFolderPath }
                    foreach ($k in 'EdbSize', 'EdbDriveAvail', 'LogDriveAvail', 'LogSize') { $e[$k] = "$($sizes[$k])" }
                } catch { }
            }
            $e
        })
    }
    $data.DatabaseInfo = @($info)
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
