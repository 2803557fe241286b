/*
 * Gives the state of an operation as implicit values from 0 to 5, so orcSucceeded is 2 and
 * orcFailed is 4.
 */
using System.Runtime.InteropServices;

namespace WUApiLib;

[TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.OperationResultCode")]
public enum OperationResultCode
{
    orcNotStarted,
    orcInProgress,
    orcSucceeded,
    orcSucceededWithErrors,
    orcFailed,
    orcAborted
}
