# Exchange queue check, run in the agent's Exchange shell: server info, the transport queues with
# their message count and the queued messages with the time they arrived.
# Prints the QuaneVex API JSON: extraData.serverInfo[0], extraData.queues {name, messageCount}, extraData.messages {id, from, date}.
param([string]$servername)

function D($date) { if ($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) } else { '' } }

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $srv = Get-ExchangeServer -Identity $servername
    $si = New-Object 'System.Collections.Generic.Dictionary[string,string]'
    $si['roles'] = $si['Roles'] = "$($srv.ServerRole)"; $si['version'] = $si['Version'] = "$($srv.AdminDisplayVersion)"
    $data.serverInfo = @($si)
    $data.queues = @(Get-Queue -Server $servername | ForEach-Object { @{ name = "$($_.NextHopDomain)"; messageCount = "$($_.MessageCount)" } })
    $data.messages = @(Get-Message -Server $servername -ResultSize Unlimited | ForEach-Object { @{ id = "$($_.Identity)"; from = "$($_.FromAddress)"; date = (D $_.DateReceived) } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
