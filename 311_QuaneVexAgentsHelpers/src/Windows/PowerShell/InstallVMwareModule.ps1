# Installs the VMware.PowerCLI module for all users from the PowerShell Gallery.
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
Install-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201 -Force | Out-Null
Install-Module -Name VMware.PowerCLI -Scope AllUsers -Force -AllowClobber
Get-Module -ListAvailable VMware.PowerCLI | Select-Object Name, Version | Out-String
