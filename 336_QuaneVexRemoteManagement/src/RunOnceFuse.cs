/*
 * A one-slot semaphore gate: startUsing waits asynchronously for the slot, and finish marks the
 * fuse Broken for good before releasing the slot.
 */
using System.Threading;
using System.Threading.Tasks;
namespace QuaneVex.RemoteManagement
{
    class RunOnceFuse
    {
        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public bool Broken { get; private set; }
        
        public Task startUsing()
        {
            return semaphore.WaitAsync();
        }

        public void finish()
        {
            Broken = true;
            semaphore.Release();
        }
    }
}
