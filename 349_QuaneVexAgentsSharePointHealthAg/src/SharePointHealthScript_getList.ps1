# Lists the SharePoint servers, databases and service instances for the agent's selection lists.
# Prints the QuaneVex API JSON: extraData.Servers {DisplayName, Status}, Databases {DisplayName, Status},
# ServiceInstance {TypeName, Status, ID}.
$ErrorActionPreference = 'Stop'
$data = @{}; $msg = ''; $status = 0
try {
    Add-PSSnapin Microsoft.SharePoint.PowerShell -ErrorAction SilentlyContinue
    $data.Servers = @(Get-SPServer | ForEach-Object { @{ DisplayName = "$($_.DisplayName)"; Status = "$($_.Status)" } })
    $data.Databases = @(Get-SPDatabase | ForEach-Object { @{ DisplayName = "$($_.DisplayName)"; Status = "$($_.Status)" } })
    $data.ServiceInstance = @(Get-SPServiceInstance | ForEach-Object { @{ TypeName = "$($_.TypeName)"; Status = "$($_.Status)"; ID = "$($_.Id)" } })
} catch { $msg = "$_"; $status = 2 }

$out = @{ scriptStatus = $status; mValues = @{}; errorValue = -1; message = $msg; extraData = $data }
'THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!' + ($out | ConvertTo-Json -Depth 8 -Compress)
