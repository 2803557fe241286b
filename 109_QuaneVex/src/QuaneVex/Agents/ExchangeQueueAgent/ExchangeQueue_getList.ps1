# Lists the Exchange transport queues for the agent's selection list.
# Prints the QuaneVex API JSON: extraData.queues, each {name (next hop domain), messageCount}.
param([string]$user, [string]$pass, [string]$domain, [string]$authMethod = 'Kerberos', [int]$useRemote = 0,
      [string]$servername, [string]$srvConName, [int]$versionInfo = 2013)

function Unprotect([string]$b64) {
    Add-Type -AssemblyName System.Security
    $scope = [Security.Cryptography.DataProtectionScope]::CurrentUser
    $file = Join-Path $env:ProgramData 'QuaneVex\PowerShell\entropy.bin'
    $entropy = $null
    if (Test-Path $file) { $entropy = [Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String((Get-Content $file | Out-String).Trim()), $null, $scope) }
    [Text.Encoding]::UTF8.GetString([Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String($b64), $entropy, $scope))
}

$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    if ($useRemote -eq 1) {
        $cred = New-Object Management.Automation.PSCredential("$domain\$user", (ConvertTo-SecureString (Unprotect $pass) -AsPlainText -Force))
        $session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri "http://$srvConName/PowerShell/" -Authentication $authMethod -Credential $cred
        Import-PSSession $session -DisableNameChecking -AllowClobber | Out-Null
    } elseif ($versionInfo -ge 2013) {
        Add-PSSnapin Microsoft.Exchange.Management.PowerShell.SnapIn
    } else {
        Add-PSSnapin Microsoft.Exchange.Management.PowerShell.E2010
    }
    if (-not $servername) { $servername = $env:COMPUTERNAME }
    $data.queues = @(Get-Queue -Server $servername | ForEach-Object { @{ name = "$($_.NextHopDomain)"; messageCount = "$($_.MessageCount)" } })
} catch { $msg = "$_"; $status = 2 }
if ($session) { Remove-PSSession $session }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
