# Checks that the Exchange cmdlets run: remote (useRemote 1) through a PowerShell session to servername,
# local through the snap-in of versionInfo (2007, 2010, else 2013 and later).
# Prints "OK" or the error with its category and id (LogonFailure / NetworkPathNotFound,PSSessionOpenFailed,
# ObjectNotFound: (get-ExchangeServer:String)).
param($user, $pass, $domain, $authMethod = 'Kerberos', $useRemote = 0, $servername, $versionInfo = -1)
try {
    if ($useRemote -eq 1) {
        Add-Type -Path (Join-Path $PSScriptRoot '..\QuaneVex.PowerShell.API.dll')
        $secure = ConvertTo-SecureString ([QuaneVex.PowerShell.API.PowerShellAPI]::Decrypt($pass)) -AsPlainText -Force
        $credential = New-Object System.Management.Automation.PSCredential("$domain\$user", $secure)
        $session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri "http://$servername/PowerShell/" -Authentication $authMethod -Credential $credential -ErrorAction Stop
        Import-PSSession $session -DisableNameChecking -AllowClobber | Out-Null
    } else {
        $snapin = 'Microsoft.Exchange.Management.PowerShell.SnapIn'
        if ($versionInfo -eq 2007) { $snapin = 'Microsoft.Exchange.Management.PowerShell.Admin' }
        if ($versionInfo -eq 2010) { $snapin = 'Microsoft.Exchange.Management.PowerShell.E2010' }
        try { Add-PSSnapin $snapin -ErrorAction Stop } catch { }
    }
    get-ExchangeServer -ErrorAction Stop | Out-Null
    if ($session) { Remove-PSSession $session }
    'OK'
} catch {
    $_.Exception.Message
    "    + CategoryInfo          : $($_.CategoryInfo)"
    "    + FullyQualifiedErrorId : $($_.FullyQualifiedErrorId)"
}
