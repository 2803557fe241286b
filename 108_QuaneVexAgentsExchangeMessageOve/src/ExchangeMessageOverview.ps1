# Exchange message overview, run in the agent's Exchange shell: message tracking counts and bytes of
# the last 24 hours, top 3 senders of failed messages, top 5 largest and top 5 longest unused mailboxes,
# accepted domains. Prints the QuaneVex API JSON: extraData.serverInfo[0], extraData.exPerfData[0], extraData.Domains.
param([string]$servername, [int]$useRemote = 0)

function D($date) { if ($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) } else { '' } }
function Bytes($size) { $b = "$size" -replace '^.*\(|\D', ''; if ($b) { [long]$b } else { 0 } }

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $srv = Get-ExchangeServer -Identity $servername
    $si = New-Object 'System.Collections.Generic.Dictionary[string,string]'
    $si['roles'] = $si['Roles'] = "$($srv.ServerRole)"; $si['version'] = $si['Version'] = "$($srv.AdminDisplayVersion)"
    $data.serverInfo = @($si)
    $log = @(Get-MessageTrackingLog -Server $servername -Start (Get-Date).AddDays(-1) -ResultSize Unlimited)
    $ev = @{}
    foreach ($id in 'RECEIVE', 'SEND', 'FAIL', 'POISONMESSAGE', 'DEFER') { $ev[$id] = @($log | Where-Object { "$($_.EventId)" -eq $id }) }
    $stats = @(Get-MailboxStatistics -Server $servername)
    $data.exPerfData = @(@{
        msgReceived = "$($ev.RECEIVE.Count)"; msgSent = "$($ev.SEND.Count)"; msgFail = "$($ev.FAIL.Count)"; msgPoison = "$($ev.POISONMESSAGE.Count)"; msgDefer = "$($ev.DEFER.Count)"
        dataReceived = "$([long]($ev.RECEIVE | Measure-Object TotalBytes -Sum).Sum)"; dataSent = "$([long]($ev.SEND | Measure-Object TotalBytes -Sum).Sum)"
        Top3Failed = @($ev.FAIL | Group-Object Sender | Sort-Object Count -Descending | Select-Object -First 3 | ForEach-Object { @{ name = "$($_.Name)"; count = "$($_.Count)" } })
        SizeList = @($stats | Sort-Object { Bytes $_.TotalItemSize } -Descending | Select-Object -First 5 | ForEach-Object { @{ name = "$($_.DisplayName)"; Size = "$($_.TotalItemSize)" } })
        LogonList = @($stats | Sort-Object { if ($_.LastLogonTime) { [datetime]$_.LastLogonTime } else { [datetime]::MinValue } } | Select-Object -First 5 | ForEach-Object { @{ name = "$($_.DisplayName)"; LastLogon = (D $_.LastLogonTime) } })
    })
    $data.Domains = @(Get-AcceptedDomain | ForEach-Object { @{ domainName = "$($_.DomainName)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
