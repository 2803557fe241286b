# The PowerShell deamon of the client container. PowerShellManager.initDeamon starts one per shell (type, server,
# account) in the deamon folder; it opens the session with Init<kind>.ps1 from there, then runs the scripts queued in
# -queueDirectory one after the other, as addScriptToQueue writes them: <agent>.ps1 with the arguments in <agent>.args,
# ready once <agent>.argsfinished stands. The output goes to <agent>.res, then <agent>.finished tells DeamonInfo it is
# done. It runs until it is killed or its queue folder is deleted, then closes the session with Dispose<kind>.ps1.
# When the session or the queue fails, the error is written to <deamonName>.error in the deamon folder and it ends.
param([string]$libDir, [string]$deamonName, [string]$servername, [string]$username, [string]$password, [string]$domain,
    [string]$authenticationMethod, [int]$useRemote = 0, [int]$exchangeVersion = -1, [int]$useOffice365Germany = 0,
    [string]$type = 'Normal', [string]$queueDirectory)

# The account of the shell; the password comes encrypted by PowerShellAPI.Encrypt.
function Get-DeamonCredential {
    Add-Type -AssemblyName System.Security
    $scope = [Security.Cryptography.DataProtectionScope]::CurrentUser
    $file = Join-Path $env:ProgramData 'QuaneVex\PowerShell\entropy.bin'
    $entropy = $null
    if (Test-Path $file) { $entropy = [Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String((Get-Content $file | Out-String).Trim()), $null, $scope) }
    $plain = [Text.Encoding]::UTF8.GetString([Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String($password), $entropy, $scope))
    $user = $username
    if ($domain) { $user = "$domain\$username" }
    New-Object Management.Automation.PSCredential($user, (ConvertTo-SecureString $plain -AsPlainText -Force))
}

$deamonDir = Split-Path -Parent $MyInvocation.MyCommand.Path
# Exchange init arguments (-exchangeVersion) open an Exchange session whatever the type.
$kind = 'Normal'
if ($type -like 'Exchange*' -or $PSBoundParameters.ContainsKey('exchangeVersion')) { $kind = 'Exchange' }
if ($type -eq 'VmWare' -or $type -eq 'Office365') { $kind = $type }

try {
    $ErrorActionPreference = 'Stop'
    . (Join-Path $deamonDir "Init$kind.ps1")
    $ErrorActionPreference = 'Continue'
    while (Test-Path $queueDirectory) {
        foreach ($ready in @(Get-ChildItem $queueDirectory -Filter *.argsfinished | Sort-Object LastWriteTime)) {
            $script = [IO.Path]::ChangeExtension($ready.FullName, 'ps1')
            $argsFile = [IO.Path]::ChangeExtension($script, 'args')
            $res = [IO.Path]::ChangeExtension($script, 'res')
            $finished = [IO.Path]::ChangeExtension($script, 'finished')
            Remove-Item $ready.FullName
            $argsText = [IO.File]::ReadAllText($argsFile)
            try { $output = Invoke-Expression "& '$script' $argsText 2>&1" | Out-String } catch { $output = $_ | Out-String }
            [IO.File]::WriteAllText($res, $output)
            [IO.File]::WriteAllText($finished, '')
            Remove-Item $script, $argsFile
        }
        Start-Sleep -Seconds 1
    }
    . (Join-Path $deamonDir "Dispose$kind.ps1")
} catch {
    [IO.File]::WriteAllText((Join-Path $deamonDir "$deamonName.error"), ($_ | Out-String))
    exit 1
}
