// Written for the build: MessageWindow uses QuaneVex.WPFStyles.Classes.Chat.MessageType, which the
// first commit lacks. Only the member it names (DEFAULT, its default) is certain.
namespace QuaneVex.WPFStyles.Classes.Chat
{
    public enum MessageType
    {
        DEFAULT = 0
    }
}
