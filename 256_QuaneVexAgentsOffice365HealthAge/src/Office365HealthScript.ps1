# Office 365 check, run in the agent's Office 365 shell (MSOnline and Exchange Online connected):
# mailbox sizes and quotas, mailboxes without archive or litigation hold, password expiry per user,
# licence SKUs and licensed/unlicensed user counts.
# Prints the QuaneVex API JSON: extraData.mbFullData, mbMissArch, mbMissLitigation, userInfo, skuInfo, licUserInfo.
function D($date) { if ($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) } else { '' } }
function Names($mbs) { @($mbs | ForEach-Object { @{ DisplayName = "$($_.DisplayName)"; SamAccountName = "$($_.SamAccountName)" } }) }

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    $mailboxes = @(Get-Mailbox -ResultSize Unlimited)
    $data.mbFullData = @(foreach ($mb in $mailboxes) {
        $stat = Get-MailboxStatistics -Identity "$($mb.Identity)" -ErrorAction SilentlyContinue
        @{ DisplayName = "$($mb.DisplayName)"; SamAccountName = "$($mb.SamAccountName)"; Database = "$($mb.Database)"; IssueWarningQuota = "$($mb.IssueWarningQuota)"
           TotalItemSize = "$($stat.TotalItemSize)"; StorageLimitStatus = "$($stat.StorageLimitStatus)"; lastlogon = (D $stat.LastLogonTime) } })
    $data.mbMissArch = @(Names ($mailboxes | Where-Object { "$($_.ArchiveStatus)" -ne 'Active' }))
    $data.mbMissLitigation = @(Names ($mailboxes | Where-Object { -not $_.LitigationHoldEnabled }))

    $users = @(Get-MsolUser -All)
    $validity = @{}
    $data.userInfo = @(foreach ($u in ($users | Where-Object { -not $_.PasswordNeverExpires -and $_.LastPasswordChangeTimestamp })) {
        $dom = "$($u.UserPrincipalName)".Split('@')[-1]
        if (-not $validity.ContainsKey($dom)) { $validity[$dom] = (Get-MsolPasswordPolicy -DomainName $dom -ErrorAction SilentlyContinue).ValidityPeriod; if (-not $validity[$dom]) { $validity[$dom] = 90 } }
        $days = [int]$validity[$dom] - [int]((Get-Date) - [datetime]$u.LastPasswordChangeTimestamp).TotalDays
        @{ Name = "$($u.DisplayName)"; principle = "$($u.UserPrincipalName)"; DaysToExpiry = "$days"; lastChangeTimeStamp = (D $u.LastPasswordChangeTimestamp) } })
    $data.skuInfo = @(Get-MsolAccountSku | ForEach-Object { @{ id = "$($_.AccountSkuId)"; active = "$($_.ActiveUnits)"; warning = "$($_.WarningUnits)"; consumed = "$($_.ConsumedUnits)" } })
    $licensed = @($users | Where-Object { $_.IsLicensed }).Count
    $data.licUserInfo = @(@{ licCnt = "$licensed"; unLicCnt = "$($users.Count - $licensed)" })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
