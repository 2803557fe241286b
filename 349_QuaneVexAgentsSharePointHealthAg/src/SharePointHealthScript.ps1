# SharePoint health check: state of the farm, its servers, databases, web applications and service
# instances, read with the SharePoint snap-in.
# Prints the QuaneVex API JSON: extraData.Farms {name, Status}, Servers {DisplayName, Status},
# Databases {DisplayName, Status}, WebApps {DisplayName, Status, Url}, ServiceInstance {TypeName, Status, ID}.
$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    Add-PSSnapin Microsoft.SharePoint.PowerShell -ErrorAction SilentlyContinue
    $data.Farms = @(Get-SPFarm | ForEach-Object { @{ name = "$($_.Name)"; Status = "$($_.Status)" } })
    $data.Servers = @(Get-SPServer | ForEach-Object { @{ DisplayName = "$($_.DisplayName)"; Status = "$($_.Status)" } })
    $data.Databases = @(Get-SPDatabase | ForEach-Object { @{ DisplayName = "$($_.DisplayName)"; Status = "$($_.Status)" } })
    $data.WebApps = @(Get-SPWebApplication | ForEach-Object { @{ DisplayName = "$($_.DisplayName)"; Status = "$($_.Status)"; Url = "$($_.Url)" } })
    $data.ServiceInstance = @(Get-SPServiceInstance | ForEach-Object { @{ TypeName = "$($_.TypeName)"; Status = "$($_.Status)"; ID = "$($_.Id)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
