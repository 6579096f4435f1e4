/*
 * Exception for a failed HTTP call that keeps the status code and the response body. Its message
 * is the method, the URL and the inner exception's message; the data argument is not stored.
 */
using PelraNia.Interfaces;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using PelraNia.Api2015;

namespace PelraNia
{
	public class SNRequestException : Exception
	{
		public string Response;
		public HttpStatusCode StatusCode { get; private set; }

		public SNRequestException(string method, string url, string data, HttpStatusCode statusCode, Exception inner, string response)
			: base(method + " " + url + ": " + inner?.Message, inner)
		{
			StatusCode = statusCode;
			Response = response;
		}
	}
}
