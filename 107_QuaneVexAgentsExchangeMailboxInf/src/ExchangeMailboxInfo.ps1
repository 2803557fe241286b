# Exchange mailbox check, run in the agent's Exchange shell: server info, database quotas and, per
# mailbox, quotas, size, storage limit status, last logon and quarantine state.
# Prints the QuaneVex API JSON: extraData.serverInfo[0], extraData.databaseTreshs, extraData.mbData.
param([string]$servername, [int]$versionInfo = 2013)

function D($date) { if ($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) } else { '' } }

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $srv = Get-ExchangeServer -Identity $servername
    $si = New-Object 'System.Collections.Generic.Dictionary[string,string]'
    $si['roles'] = $si['Roles'] = "$($srv.ServerRole)"; $si['version'] = $si['Version'] = "$($srv.AdminDisplayVersion)"
    $data.serverInfo = @($si)
    $data.databaseTreshs = @(Get-MailboxDatabase | ForEach-Object {
        @{ Name = "$($_.Name)"; ProhibitSendQuota = "$($_.ProhibitSendQuota)"; IssueWarningQuota = "$($_.IssueWarningQuota)"; ProhibitSendReceiveQuota = "$($_.ProhibitSendReceiveQuota)" } })
    $mailboxes = @(Get-Mailbox -ResultSize Unlimited)
    $data.mbData = @(foreach ($mb in $mailboxes) {
        $stat = Get-MailboxStatistics -Identity "$($mb.Identity)" -ErrorAction SilentlyContinue
        @{ DisplayName = "$($mb.DisplayName)"; LegacyDN = "$($mb.LegacyExchangeDN)"; SamAccountName = "$($mb.SamAccountName)"; Identity = "$($mb.Identity)"
           UseDatabaseQuotaDefaults = "$($mb.UseDatabaseQuotaDefaults)"; Server = "$($mb.ServerName)"; Database = "$($mb.Database)"; ArchiveDatabase = "$($mb.ArchiveDatabase)"
           ProhibitSendQuota = "$($mb.ProhibitSendQuota)"; IssueWarningQuota = "$($mb.IssueWarningQuota)"; ProhibitSendReceiveQuota = "$($mb.ProhibitSendReceiveQuota)"
           TotalItemSize = "$($stat.TotalItemSize)"; StorageLimitStatus = "$($stat.StorageLimitStatus)"; lastlogon = (D $stat.LastLogonTime); quarantined = "$([bool]$stat.IsQuarantined)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
