# Checks that the Hyper-V module loads.
# Prints "OK" or the error with its category and id (Modules_ModuleNotFound, CommandNotFoundException).
try {
    Import-Module Hyper-V -ErrorAction Stop
    'OK'
} catch {
    $_.Exception.Message
    "    + CategoryInfo          : $($_.CategoryInfo)"
    "    + FullyQualifiedErrorId : $($_.FullyQualifiedErrorId)"
}
