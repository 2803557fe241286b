/*
 * Two-string reply shape: a message text and an error text.
 */
namespace QuaneVex.API.Data
{
    public class SimpleMessage
    {
        public string message { get; set; }
        public string error { get; set; }
    }
}
