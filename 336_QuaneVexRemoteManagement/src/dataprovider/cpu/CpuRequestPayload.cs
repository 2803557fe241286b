/*
 * Empty request payload; CpuDataProvider reads no parameters from the command.
 */
namespace QuaneVex.RemoteManagement.DataProvider.cpu
{
    class CpuRequestPayload: IRequestPayload
    {
    }
}
