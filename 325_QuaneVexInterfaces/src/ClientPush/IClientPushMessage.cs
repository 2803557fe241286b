/*
 * Declares a mutable push message: message, sender and container ids, information text and OCC
 * control.
 */
namespace QuaneVex.Interfaces.ClientPush
{
    public interface IClientPushMessage
    {
        string MessageId { get; set; }
        string SenderId{ get; set; }
        string ContainerId { get; set; }
        string Information { get; set; }
        string OccControl { get; set; }
    }
}
