# Repairs the update components for the patch management agent.
#   -Windows     resets the Windows Update services and caches, then repairs the component store (DISM)
#   -ThirdParty  resets and refreshes the winget sources
#   -Full        both
# Writes its steps to C:\ProgramData\QuaneVex3\logs\SmartUpdatesFix_<scope>.log and ends the log
# with "SmartUpdatesFix V1.4 Script finished", which the agent looks for.
param([switch]$Full, [switch]$Windows, [switch]$ThirdParty)

$scope = if ($Full) { 'Full' } elseif ($Windows) { 'Windows' } elseif ($ThirdParty) { 'ThirdParty' } else { 'Full' }
$log = "C:\ProgramData\QuaneVex3\logs\SmartUpdatesFix_$scope.log"
function Log([string]$text) { Add-Content -Path $log -Value ("{0:yyyy-MM-dd HH:mm:ss} {1}" -f (Get-Date), $text) }

New-Item -ItemType Directory -Force -Path (Split-Path $log) | Out-Null
Set-Content -Path $log -Value "SmartUpdatesFix V1.4 Script started ($scope)"

if ($scope -ne 'ThirdParty') {
    $services = 'wuauserv', 'bits', 'cryptsvc', 'msiserver'
    foreach ($svc in $services) { try { Stop-Service -Name $svc -Force -ErrorAction Stop; Log "Stopped $svc" } catch { Log "Stop $svc failed: $_" } }
    foreach ($dir in "$env:SystemRoot\SoftwareDistribution", "$env:SystemRoot\System32\catroot2") {
        try { if (Test-Path $dir) { Rename-Item -Path $dir -NewName ((Split-Path $dir -Leaf) + '.' + (Get-Date -Format yyyyMMddHHmmss)) -ErrorAction Stop; Log "Renamed $dir" } }
        catch { Log "Rename $dir failed: $_" }
    }
    foreach ($svc in $services) { try { Start-Service -Name $svc -ErrorAction Stop; Log "Started $svc" } catch { Log "Start $svc failed: $_" } }
    Log ("DISM RestoreHealth: " + ((& dism.exe /Online /Cleanup-Image /RestoreHealth /NoRestart) -join ' ') + " (exit $LASTEXITCODE)")
}
if ($scope -ne 'Windows') {
    try {
        Log ("winget source reset: " + ((& winget source reset --force --disable-interactivity) -join ' '))
        Log ("winget source update: " + ((& winget source update --disable-interactivity) -join ' '))
    } catch { Log "winget failed: $_" }
}
Log 'SmartUpdatesFix V1.4 Script finished'
