using System;

namespace PelraNia {
    /// <summary>
    /// Response holds the server's reply text for the rejected request and may be null when none
    /// was set.
    /// </summary>
    public class SNUnauthorizedException : Exception {
        public string Response;
    }
}
