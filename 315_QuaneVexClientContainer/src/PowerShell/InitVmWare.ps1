# Dot-sourced by Deamon.ps1 before its queue, with its parameters: connects PowerCLI to -servername (vCenter or
# ESXi) under the shell's account.
Connect-VIServer -Server $servername -Credential (Get-DeamonCredential) | Out-Null
