/*
 * Generic sender-plus-payload delegates for GUI message and push events.
 */
using log4net;
using Newtonsoft.Json;

namespace QuaneVex.Client.Communicator
{
    public delegate void GuiMessageEventHandler<T>(object sender, T e);

    public delegate void PushEventHandler<T>(object sender, T e);
}
