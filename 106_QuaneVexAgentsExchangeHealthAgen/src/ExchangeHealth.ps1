# Exchange health check, run in the agent's Exchange shell. Runs the Exchange test cmdlets against
# the server and prints the QuaneVex API JSON: extraData.serverInfo[0] and extraData.Tests, a list of
# { "<cmdlet>": [ {field: text, ...} ] }. Cmdlets that fail are named in the message.
param([int]$UseRemote = 0, [string]$user, [string]$pass, [string]$domain, [string]$servername,
      [int]$ignorePublicFolder = 0, [int]$ignoreSSLValidation = 0, [int]$ignoreReplication = 0, [int]$versionInfo = 2013)

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
$tests = New-Object System.Collections.ArrayList
function Run([string]$name, [string[]]$fields, [scriptblock]$cmd) {
    try {
        $rows = @(& $cmd | ForEach-Object { $r = $_; $h = @{}; foreach ($f in $fields) { $h[$f] = "$($r.$f)" }; $h })
        [void]$tests.Add(@{ $name = $rows })
    } catch { $script:msg += "$name : $_`n" }
}
function D($date) { if ($date) { ([datetime]$date).ToString('MM/dd/yyyy HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture) } else { '' } }

try {
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $s = $servername
    $trust = $ignoreSSLValidation -eq 1
    $srv = Get-ExchangeServer -Identity $s
    $data.serverInfo = @(@{ roles = "$($srv.ServerRole)"; version = "$($srv.AdminDisplayVersion)" })

    Run 'Test-ServiceHealth' 'Role', 'ServicesNotRunning' { Test-ServiceHealth -Server $s | Select-Object Role, @{ n = 'ServicesNotRunning'; e = { $_.ServicesNotRunning -join ',' } } }
    if ($versionInfo -ge 2013) { Run 'Get-ServerComponentState' 'Component', 'State' { Get-ServerComponentState -Identity $s } }
    Run 'Test-MapiConnectivity' 'Server', 'Mailbox', 'Database', 'Latency', 'Error' { Test-MapiConnectivity -Server $s }
    Run 'Test-Mailflow' 'TestMailFlowResult', 'MessageLatencyTime', 'Identity' { Test-Mailflow -TargetMailboxServer $s }
    Run 'Get-ExchangeCertificate' 'Subject', 'Thumbprint', 'NotAfter' { Get-ExchangeCertificate -Server $s | Select-Object Subject, Thumbprint, @{ n = 'NotAfter'; e = { D $_.NotAfter } } }
    if ($ignorePublicFolder -ne 1) {
        Run 'Get-PublicFolder' 'Status' {
            if ($versionInfo -ge 2013) { $dbs = foreach ($pf in @(Get-Mailbox -PublicFolder)) { Get-MailboxDatabase -Identity "$($pf.Database)" -Status } }
            else { $dbs = Get-PublicFolderDatabase -Server $s -Status }
            $dbs | Select-Object @{ n = 'Status'; e = { if ($_.Mounted) { 'Mounted' } else { 'Dismounted' } } }
        }
    }
    Run 'Test-ActiveSyncConnectivity' 'Result', 'MailboxServer', 'Scenario', 'Latency', 'Error' { Test-ActiveSyncConnectivity -ClientAccessServer $s -TrustAnySSLCertificate:$trust }
    Run 'Test-ImapConnectivity' 'Result', 'Error', 'Scenario', 'LocalSite' { Test-ImapConnectivity -ClientAccessServer $s -TrustAnySSLCertificate:$trust }
    Run 'Test-PopConnectivity' 'Result', 'Error', 'Scenario', 'LocalSite' { Test-PopConnectivity -ClientAccessServer $s -TrustAnySSLCertificate:$trust }
    Run 'Test-WebServicesConnectivity' 'Result', 'ServerInfo', 'Scenario', 'Error' { Test-WebServicesConnectivity -ClientAccessServer $s -TrustAnySSLCertificate:$trust | Select-Object Result, Scenario, Error, @{ n = 'ServerInfo'; e = { $_.ClientAccessServer } } }
    if ($versionInfo -lt 2013) {
        Run 'Test-OwaConnectivity' 'Result', 'ServerInfo', 'Scenario', 'Error' { Test-OwaConnectivity -ClientAccessServer $s -TrustAnySSLCertificate:$trust | Select-Object Result, Scenario, Error, @{ n = 'ServerInfo'; e = { $_.ClientAccessServer } } }
        Run 'Test-OutlookConnectivity' 'Result', 'Scenario', 'ServerInfo' { Test-OutlookConnectivity -Protocol:TCP | Select-Object Result, Scenario, @{ n = 'ServerInfo'; e = { $_.ClientAccessServer } } }
    }
    if ($ignoreReplication -ne 1 -and $srv.IsMailboxServer) { Run 'Test-ReplicationHealth' 'Check', 'Result', 'Error' { Test-ReplicationHealth -Identity $s } }
    Run 'Get-MailboxDatabase' 'Name', 'Status', 'ContentIndexState' { Get-MailboxDatabaseCopyStatus -Server $s | Select-Object Status, ContentIndexState, @{ n = 'Name'; e = { $_.DatabaseName } } }
    Run 'Get-ExchangeDiagnosticInfo' 'xml' { Get-ExchangeDiagnosticInfo -Server $s -Process EdgeTransport -Component ResourceThrottling | Select-Object @{ n = 'xml'; e = { $_.Result } } }
    $data.Tests = @($tests)
} catch { $msg += "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
