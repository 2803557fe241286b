# Dot-sourced by Deamon.ps1 after its queue: disconnects PowerCLI from its servers.
Disconnect-VIServer -Server * -Force -Confirm:$false
