/*
 * Classifies a return code as unknown, MSI or internal.
 */
namespace Solrovio.WELRATO
{
    public enum ReturnCodeType
    {
        Unknown = 0,

        MSI = 1,

        Internal = 2
    }
}
