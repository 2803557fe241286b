# Dot-sourced by Deamon.ps1 after its queue: closes the Exchange Online connection.
Disconnect-ExchangeOnline -Confirm:$false
