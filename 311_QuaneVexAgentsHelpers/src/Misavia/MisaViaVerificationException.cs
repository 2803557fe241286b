/*
 * Exception type for a failed Misavia verification, with or without a message.
 */
using System;

namespace QuaneVex.Agents.Helpers.Misavia {
    public class MisaViaVerificationException : Exception {
        public MisaViaVerificationException() {
        }

        public MisaViaVerificationException(String message)
            : base(message) {
        }
    }
}
