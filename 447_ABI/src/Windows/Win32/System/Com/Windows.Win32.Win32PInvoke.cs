/*
 * Declares the CLSCTX flag set that selects the server contexts a COM class may be activated in.
 */
namespace Windows.Win32.System.Com
{
    /// <summary>
    /// The underlying type is uint because CLSCTX_PS_DLL is 0x80000000, which is out of range for
    /// int.
    /// </summary>
    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal enum CLSCTX : uint
    {

        CLSCTX_INPROC_SERVER = 0x1,

        CLSCTX_INPROC_HANDLER = 0x2,

        CLSCTX_LOCAL_SERVER = 0x4,

        CLSCTX_INPROC_SERVER16 = 0x8,

        CLSCTX_REMOTE_SERVER = 0x10,

        CLSCTX_INPROC_HANDLER16 = 0x20,

        CLSCTX_RESERVED1 = 0x40,

        CLSCTX_RESERVED2 = 0x80,

        CLSCTX_RESERVED3 = 0x100,

        CLSCTX_RESERVED4 = 0x200,

        CLSCTX_NO_CODE_DOWNLOAD = 0x400,

        CLSCTX_RESERVED5 = 0x800,

        CLSCTX_NO_CUSTOM_MARSHAL = 0x1000,

        CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000,

        CLSCTX_NO_FAILURE_LOG = 0x4000,

        CLSCTX_DISABLE_AAA = 0x8000,

        CLSCTX_ENABLE_AAA = 0x10000,

        CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000,

        CLSCTX_ACTIVATE_X86_SERVER = 0x40000,

        /// <summary>
        /// An alias: the 32-bit name shares the x86 bit 0x40000.
        /// </summary>
        CLSCTX_ACTIVATE_32_BIT_SERVER = CLSCTX_ACTIVATE_X86_SERVER,

        CLSCTX_ACTIVATE_64_BIT_SERVER = 0x80000,

        CLSCTX_ENABLE_CLOAKING = 0x100000,

        CLSCTX_APPCONTAINER = 0x400000,

        CLSCTX_ACTIVATE_AAA_AS_IU = 0x800000,

        CLSCTX_RESERVED6 = 0x1000000,

        CLSCTX_ACTIVATE_ARM32_SERVER = 0x2000000,

        CLSCTX_ALLOW_LOWER_TRUST_REGISTRATION = 0x4000000,

        CLSCTX_SERVER_MUST_BE_EQUAL_OR_GREATER_PRIVILEGE = 0x8000000,

        CLSCTX_DO_NOT_ELEVATE_SERVER = 0x10000000,

        CLSCTX_PS_DLL = 0x80000000,

        /// <summary>
        /// Composite masks: CLSCTX_ALL is 0x1 | 0x2 | 0x4 | 0x10 = 0x17, and CLSCTX_SERVER drops
        /// the in-process handler bit, giving 0x15.
        /// </summary>
        CLSCTX_ALL = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,

        CLSCTX_SERVER = CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER
    }

}
