/*
 * Runs a delegate on the control's UI thread: through a blocking Invoke from other threads, or
 * directly when already there.
 */
using System.Windows.Forms;

namespace QuaneVex.Notifier
{
    internal static class Extensions
    {
        public static void InvokeIfRequired(this Control control, MethodInvoker action)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
