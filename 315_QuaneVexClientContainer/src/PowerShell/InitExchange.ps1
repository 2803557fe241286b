# Dot-sourced by Deamon.ps1 before its queue, with its parameters: opens the Exchange cmdlets, with -useRemote 1
# through a session to http://<servername>/PowerShell/ under the shell's account, else through the local snap-in
# of -exchangeVersion (2007, 2010, else 2013 and later).
if ($useRemote -eq 1) {
    if (-not $authenticationMethod) { $authenticationMethod = 'Kerberos' }
    $exchangeSession = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri "http://$servername/PowerShell/" -Authentication $authenticationMethod -Credential (Get-DeamonCredential)
    Import-PSSession $exchangeSession -DisableNameChecking -AllowClobber | Out-Null
} else {
    $snapin = 'Microsoft.Exchange.Management.PowerShell.SnapIn'
    if ($exchangeVersion -eq 2007) { $snapin = 'Microsoft.Exchange.Management.PowerShell.Admin' }
    if ($exchangeVersion -eq 2010) { $snapin = 'Microsoft.Exchange.Management.PowerShell.E2010' }
    Add-PSSnapin $snapin
}
