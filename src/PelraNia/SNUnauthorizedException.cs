/*
 * Builds an exception whose message joins the HTTP method, URI, numeric status code and reason
 * phrase.
 */
using System;
using System.Net.Http;

namespace PelraNia {
    public class SNUnauthorizedException : Exception {
        public string Response;

        public SNUnauthorizedException(HttpMethod method, Uri uri, HttpResponseMessage response)
            : base(method + " " + uri + ": " + (int)response.StatusCode + " " + response.ReasonPhrase) { }
    }
}
