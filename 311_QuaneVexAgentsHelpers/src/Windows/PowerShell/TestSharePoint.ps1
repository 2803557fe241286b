# Checks that the SharePoint snap-in loads.
# Prints "OK" or the error with its category and id (InvalidArgument: (Microsoft.SharePoint.PowerShell:String)).
try {
    Add-PSSnapin Microsoft.SharePoint.PowerShell -ErrorAction Stop
    'OK'
} catch {
    $_.Exception.Message
    "    + CategoryInfo          : $($_.CategoryInfo)"
    "    + FullyQualifiedErrorId : $($_.FullyQualifiedErrorId)"
}
