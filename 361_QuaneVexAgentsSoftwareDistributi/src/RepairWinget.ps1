# Installs or repairs winget (App Installer) for the logged-on user, run by the agent's scheduled
# task at logon. Uses the Microsoft.WinGet.Client module's Repair-WinGetPackageManager; writes its
# steps to Repair-Winget.log beside the script and prints the winget version it ends with.
$log = Join-Path $PSScriptRoot 'Repair-Winget.log'
Start-Transcript -Path $log -Append | Out-Null
$ErrorActionPreference = 'Stop'
try {
    if (-not (Get-Module -ListAvailable Microsoft.WinGet.Client)) {
        Install-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201 -Force -Scope CurrentUser | Out-Null
        Install-Module Microsoft.WinGet.Client -Force -Scope CurrentUser -AllowClobber -Repository PSGallery
    }
    Import-Module Microsoft.WinGet.Client
    Repair-WinGetPackageManager -Latest -Force
    Write-Output "winget version: $(Get-WinGetVersion)"
} catch {
    Write-Output "Repair of winget failed: $_"
}
Stop-Transcript | Out-Null
