# Checks that PowerCLI is there and can log in to the server.
# Prints "OK" or the error with its category and id (CommandNotFoundException, InvalidLogin, certificate, network).
param($server, $username, $password)
try {
    Get-Command Connect-VIServer -ErrorAction Stop | Out-Null
    Add-Type -Path (Join-Path $PSScriptRoot '..\QuaneVex.PowerShell.API.dll')
    Connect-VIServer -Server $server -User $username -Password ([QuaneVex.PowerShell.API.PowerShellAPI]::Decrypt($password)) -ErrorAction Stop | Out-Null
    Disconnect-VIServer -Server $server -Confirm:$false
    'OK'
} catch {
    $_.Exception.Message
    "    + CategoryInfo          : $($_.CategoryInfo)"
    "    + FullyQualifiedErrorId : $($_.FullyQualifiedErrorId)"
}
