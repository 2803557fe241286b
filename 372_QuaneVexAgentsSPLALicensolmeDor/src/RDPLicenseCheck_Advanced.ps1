# RDS licence check on the licence server: issued per-user/per-device CALs (all, and issued this
# month), the licensed users per Active Directory OU, and per session collection the users signed in
# now, how many of them got their licence this month, and the Office product on its session hosts.
# Prints the QuaneVex API JSON: extraData.rdpInfo[0] {licCnt, licCntThisMonth[, noRDPServer]},
# rdpOUData {Name ("domain/OU/sub"), Count}, rdpSessColl {Name, Count, CountMonth}, rdpSessOffice {Name, Office}.
param([string]$username, [string]$password, [string]$domain, [int]$useTSExpire = 1)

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
    $ad = @{}
    if ($username -and $password -and $domain) { $ad.Credential = New-Object Management.Automation.PSCredential("$domain\$username", (ConvertTo-SecureString (Unprotect $password) -AsPlainText -Force)) }
    $now = Get-Date
    $month = Get-Date -Day 1 -Hour 0 -Minute 0 -Second 0
    # LicenseStatus 2 = active (issued), 4 = temporary
    $lic = @(Get-CimInstance -ClassName Win32_TSIssuedLicense | Where-Object { $_.LicenseStatus -eq 2 -or $_.LicenseStatus -eq 4 })
    if ($useTSExpire -eq 1) { $lic = @($lic | Where-Object { $_.ExpirationDate -gt $now }) }
    $licMonth = @($lic | Where-Object { $_.IssueDate -ge $month })
    $info = @{ licCnt = "$($lic.Count)"; licCntThisMonth = "$($licMonth.Count)" }

    $users = @($lic | ForEach-Object { "$($_.sIssuedToUser)".Split('\')[-1] } | Where-Object { $_ } | Sort-Object -Unique)
    $ous = @{}
    foreach ($u in $users) {
        try { $cn = (Get-ADUser -Identity $u -Properties CanonicalName @ad).CanonicalName } catch { $cn = $null }
        if ($cn) { $ou = $cn.Substring(0, $cn.LastIndexOf('/')); $ous[$ou] = 1 + $ous[$ou] }
    }
    $data.rdpOUData = @($ous.Keys | ForEach-Object { @{ Name = $_; Count = "$($ous[$_])" } })

    if (Get-Module -ListAvailable RemoteDesktop) {
        Import-Module RemoteDesktop
        $monthUsers = @($licMonth | ForEach-Object { "$($_.sIssuedToUser)".Split('\')[-1] })
        $colls = @(Get-RDSessionCollection)
        $data.rdpSessColl = @(foreach ($c in $colls) {
            $sess = @(Get-RDUserSession -CollectionName $c.CollectionName | ForEach-Object { "$($_.UserName)" } | Sort-Object -Unique)
            @{ Name = "$($c.CollectionName)"; Count = "$($sess.Count)"; CountMonth = "$(@($sess | Where-Object { $monthUsers -contains $_ }).Count)" } })
        $data.rdpSessOffice = @(foreach ($c in $colls) {
            $hosts = @(Get-RDSessionHost -CollectionName $c.CollectionName | ForEach-Object { "$($_.SessionHost)" })
            $office = @(if ($hosts) { Invoke-Command -ComputerName $hosts -ScriptBlock {
                Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*' | Where-Object { $_.DisplayName -like 'Microsoft Office*' -or $_.DisplayName -like 'Microsoft 365*' } | ForEach-Object { $_.DisplayName }
            } -ErrorAction SilentlyContinue | Sort-Object -Unique })
            @{ Name = "$($c.CollectionName)"; Office = ($office -join ', ') } })
    } else {
        $info.noRDPServer = '1'
    }
    $data.rdpInfo = @($info)
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
