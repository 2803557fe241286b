# Exchange user count, run in the agent's Exchange shell: server info and the current RPC (Outlook)
# and OWA user counts from the server's performance counters (-1 where a counter is missing).
# Prints the QuaneVex API JSON: extraData.serverInfo[0], extraData.counterInfo[0] {RPCVal, OWAVal}.
param([string]$user, [string]$pass, [string]$domain, [string]$authMethod, [int]$useRemote = 0, [string]$servername)

function Counter([string]$path) {
    try { "$([int](Get-Counter -ComputerName $servername -Counter $path -ErrorAction Stop).CounterSamples[0].CookedValue)" } catch { '-1' }
}

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $srv = Get-ExchangeServer -Identity $servername
    $si = New-Object 'System.Collections.Generic.Dictionary[string,string]'
    $si['roles'] = $si['Roles'] = "$($srv.ServerRole)"; $si['version'] = $si['Version'] = "$($srv.AdminDisplayVersion)"
    $data.serverInfo = @($si)
    $data.counterInfo = @(@{ RPCVal = (Counter '\MSExchange RpcClientAccess\User Count'); OWAVal = (Counter '\MSExchange OWA\Current Unique Users') })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
