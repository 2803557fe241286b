/*
 * Event arguments carrying a new token string in a public field set by the constructor.
 */
using System;

namespace QuaneVex.Interfaces.Communicator
{
    public class TokenUpdateEventArgs : EventArgs
    {
        public string newToken;

        public TokenUpdateEventArgs(string token)
        {
            newToken = token;
        }
    }
}
