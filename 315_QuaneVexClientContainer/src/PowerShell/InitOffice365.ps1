# Dot-sourced by Deamon.ps1 before its queue, with its parameters: connects MSOnline and Exchange Online under the
# shell's account, in the Office 365 Germany cloud with -useOffice365Germany 1.
$credential = Get-DeamonCredential
if ($useOffice365Germany -eq 1) {
    Connect-MsolService -Credential $credential -AzureEnvironment AzureGermanyCloud
    Connect-ExchangeOnline -Credential $credential -ExchangeEnvironmentName O365GermanyCloud -ShowBanner:$false
} else {
    Connect-MsolService -Credential $credential
    Connect-ExchangeOnline -Credential $credential -ShowBanner:$false
}
