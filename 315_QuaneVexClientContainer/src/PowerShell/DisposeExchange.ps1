# Closes the Exchange sessions of this PowerShell: dot-sourced by Deamon.ps1 after its queue, and run by
# PowerShellManager.killDeamon once it has killed an Exchange deamon.
Get-PSSession | Where-Object { $_.ConfigurationName -eq 'Microsoft.Exchange' } | Remove-PSSession
