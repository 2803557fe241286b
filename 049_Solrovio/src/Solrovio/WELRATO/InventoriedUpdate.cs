/*
 * Pairs a Windows Update API update with the server selection it was found through.
 */
#nullable disable
using Solrovio.WELRATO.TransferData.RequestData;
using WUApiLib;
using ServerSelection = Solrovio.WELRATO.TransferData.RequestData.ServerSelection;

namespace Solrovio.WELRATO
{
    public class InventoriedUpdate
    {
        public InventoriedUpdate(IUpdate5 update, ServerSelection serverSelection)
        {
            Update = update;
            ServerSelection = serverSelection;
            // Copies the update's identity ID once at construction; a null update throws here.
            ID = Update.Identity.UpdateID;
        }

        public IUpdate5 Update { get; }
        public string ID { get; }
        public ServerSelection ServerSelection { get; }
    }
}
