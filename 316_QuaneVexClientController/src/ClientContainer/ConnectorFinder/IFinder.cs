/*
 * Contract for a timer-driven connector search: find schedules repeated attempts, cancel stops
 * them.
 */
namespace QuaneVex.Client.Controller.ClientContainer.ConnectorFinder {
    
    public interface IFinder {
        void find(int due, int period);
        void cancel();
    }
}
