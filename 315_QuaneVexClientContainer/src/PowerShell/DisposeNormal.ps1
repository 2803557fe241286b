# Dot-sourced by Deamon.ps1 after its queue: a Normal shell has no session to close.
