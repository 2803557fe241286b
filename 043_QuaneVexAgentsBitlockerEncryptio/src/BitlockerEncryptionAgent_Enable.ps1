# Turns on BitLocker for one volume (TPM protector, or the given password as protector) and
# prints the QuaneVex API JSON: extraData.blData[0].status is the volume's VolumeStatus
# (e.g. EncryptionInProgress) or the error text.
param([string]$volume, [string]$encryptionMethod, [string]$pass, [int]$useTPM = 0)

function Unprotect([string]$b64) {
    Add-Type -AssemblyName System.Security
    $scope = [Security.Cryptography.DataProtectionScope]::CurrentUser
    $file = Join-Path $env:ProgramData 'QuaneVex\PowerShell\entropy.bin'
    $entropy = $null
    if (Test-Path $file) { $entropy = [Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String((Get-Content $file | Out-String).Trim()), $null, $scope) }
    [Text.Encoding]::UTF8.GetString([Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String($b64), $entropy, $scope))
}

$status = ''
try {
    if ($useTPM -eq 1) {
        $vol = Enable-BitLocker -MountPoint $volume -EncryptionMethod $encryptionMethod -TpmProtector -SkipHardwareTest -ErrorAction Stop
    } else {
        $secret = ConvertTo-SecureString (Unprotect $pass) -AsPlainText -Force
        $vol = Enable-BitLocker -MountPoint $volume -EncryptionMethod $encryptionMethod -PasswordProtector -Password $secret -SkipHardwareTest -ErrorAction Stop
    }
    $status = "$($vol.VolumeStatus)"
} catch {
    $status = $_.Exception.Message + ' HRESULT: 0x' + $_.Exception.HResult.ToString('X8')
}

$out = @{ scriptStatus = 0; mValues = @{}; errorValue = -1; message = "Enable-BitLocker $volume : $status"; extraData = @{ blData = @(@{ status = $status }) } }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 5 -Compress)
