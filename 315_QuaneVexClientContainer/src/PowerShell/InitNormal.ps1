# Dot-sourced by Deamon.ps1 before its queue: a Normal shell runs its scripts as they are, with no session to open.
