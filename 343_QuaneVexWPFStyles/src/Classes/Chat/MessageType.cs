namespace QuaneVex.WPFStyles.Classes.Chat
{
    /// <summary>Kind of a chat message in MessageWindow; DEFAULT is its default.</summary>
    public enum MessageType
    {
        DEFAULT = 0
    }
}
