/*
 * Creates TransferFile wrappers for install files; the method is virtual so a subclass can return
 * a different ITransferFile.
 */
using System.IO;
using Solrovio.BSTOL;

namespace Solrovio.WELRATO
{
    public class InstallModuleFactory
    {
        public virtual ITransferFile GetTransferFile(FileInfo installFileInfo)
        {
            return new TransferFile(installFileInfo);
        }
    }
}
