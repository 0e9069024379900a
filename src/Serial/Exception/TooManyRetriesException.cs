/*
 * Signals that Retry has reached its resend limit.
 */
using System;

namespace HyperBoyCli.Serial.Exception {
    public class TooManyRetriesException : System.Exception {
        public TooManyRetriesException() {
        }
    }
}
