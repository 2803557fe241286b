/*
 * Process-wide static token, refresh token and expiry times; Initialized tells readers whether
 * these values have been set.
 */
using System;

namespace QuaneVex.Client.Communicator.Rest
{
    public static class TokenCredentialData
    {
        public static bool Initialized { get; set; }
        public static String Token { get; set; }
        public static String RefreshToken { get; set; }
        public static DateTime TokenExpirationDate { get; set; }
        public static DateTime RefreshTokenExpirationDate { get; set; }
    }
}
