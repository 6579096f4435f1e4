/*
 * Sends HTTP requests to a server given through SetServer, resolving relative paths against its
 * address and attaching its access token. Each public verb builds a Uri and body, joins the
 * caller's token with DefaultTimeout, then hands off to an internal method that optionally awaits
 * the static scheduler, creates an HttpClient, builds the request and sends it.
 * SendForContentAsync turns status codes into exceptions, and the internal methods pass failures
 * to OnException before rethrowing them wrapped in AggregateException. SetServer must be called
 * before any instance method that resolves a relative path or needs a token, while the static
 * GetVersion works only through the shared instance. Warning 612, for members marked Obsolete
 * without a message, is silenced for the whole file.
 */
#pragma warning disable 612

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelraNia.Interfaces;
using TORVITRO;

namespace PelraNia.Implementations
{
    public class SNRestApi : ISNRestApi
    {
        /// <summary>
        /// Static, so one value covers all instances; when non-null, GetVersion and every internal
        /// send path await it before building a request.
        /// </summary>
        public static TaskScheduler scheduler = null;

        /// <summary>
        /// None and V2014 are aliases with the same underlying values as Unknown and Api2014, so
        /// they compare equal to them.
        /// </summary>
        public enum Versions { Unknown, Api2014, Api2015_S7_1_0, None = Unknown, V2014 = Api2014 }

        private const string ContentTypeApplicationXWwwFormUrlencoded = "application/x-www-form-urlencoded";
        private const string ContentTypeApplicationJson = "application/json";
        
        /// <summary>
        /// Every public overload with a token passes it through Join together with this span before
        /// calling the internal method.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);
        
        /// <summary>
        /// Incremented before each use, so with three handlers the first clients get handlers 1, 2,
        /// 0, 1 and so on in turn.
        /// </summary>
        private int messageHandlerIndex;
        private HttpMessageHandler[] messageHandlers;
        /// <summary>
        /// GetVersion uses this instance only to create clients; no server is set on it here.
        /// </summary>
        private static SNRestApi shared = new SNRestApi();
        private ISNServer server;
        
        public void SetServer(ISNServer server)
        {
            this.server = server;
        }

        public string CompleteUrl(string url)
        {
            // http[s]://, www.
            if(!url.Contains("://")) url = "https://" + url;
            url = url.TrimEnd('/') + "/";
            return url;
        }

        private HttpClient CreateHttpClient()
        {
            HttpClient http;
            if(messageHandlers != null && messageHandlers.Length > 0)
            {
                messageHandlerIndex += 1;
                // Passing false for disposeHandler lets the using block that owns the client
                // dispose it while the pooled handler stays usable for later clients.
                http = new HttpClient(messageHandlers[messageHandlerIndex % messageHandlers.Length], false);
            }
            else
            {
                http = new HttpClient();
            }
            return http;
        }

        private HttpRequestMessage CreateHttpRequest(HttpMethod httpMethod, Uri uri, bool withToken)
        {
            // A missing access token is tolerated only for paths ending in mobile/devices; every
            // other token-bearing request expects server.AccessToken to be set already, and
            // withToken false sends no header at all.
            GGDebug.Assert(uri.PathAndQuery.EndsWith("mobile/devices") || !withToken || server.AccessToken != null);
            return CreateHttpRequest(httpMethod, uri, withToken ? server.AccessToken : null);
        }

        private static HttpRequestMessage CreateHttpRequest(HttpMethod httpMethod, Uri uri, string accessToken)
        {
            // is the bad byte is in the url's host?
            if(uri.Host.ToCharArray().Any(it => it >= 128)) throw new FormatException("Bad uri format.");

            var request = new HttpRequestMessage
            {
                RequestUri = uri,
                Method = httpMethod,
            };
            if(accessToken != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", "token=\"" + accessToken + "\"");
            return request;
        }

        private static async Task<HttpContent> SendForContentAsync(HttpClient http, HttpRequestMessage request, CancellationToken token)
        {
            
            HttpResponseMessage response = await http.SendAsync(request, token);
            // A 401 becomes SNUnauthorizedException, which OnException uses to clear the stored
            // token and GetVersion reads as the older API.
            if(response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new SNUnauthorizedException(request.Method, request.RequestUri, response);
            }
            // Only 200 and 201 count as success for all methods; 204 is accepted only for DELETE,
            // and any other code, including other 2xx codes, falls through to the throw below.
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
            {
                return response.Content;
            }
            if (request.Method == HttpMethod.Delete && response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Content;
            }
            // The inner WebException message is the numeric code and reason phrase, for example
            // "404 Not Found", and it carries no response object.
            throw new SNRequestException(request.Method.Method, request.RequestUri.ToString(), null, response.StatusCode, new WebException(((int) response.StatusCode)+ " " + response.ReasonPhrase), null);
        }

        private static async Task<string> SendForStringAsync(HttpClient http, HttpRequestMessage request, CancellationToken token)
        {
            var content = await SendForContentAsync(http, request, token);
            return await content.ReadAsStringAsync();
        }

        private static async Task<byte[]> SendForBytesAsync(HttpClient http, HttpRequestMessage request, CancellationToken token)
        {
            var content = await SendForContentAsync(http, request, token);
            return await content.ReadAsByteArrayAsync();
        }


        // API

        public static async Task<Versions> GetVersion(string serverAddress)
        {
            try
            {
                if (scheduler != null) await scheduler;

                var uri = serverAddress.ToUri("s7/version");

                using (var http = shared.CreateHttpClient())
                {
                    var request = CreateHttpRequest(HttpMethod.Get, uri, null);

                    var responseText = await SendForStringAsync(http, request, CancellationToken.None);
                    // A plain-text body starting with "1.0" means the newer API without any JSON
                    // parsing.
                    if (responseText.Trim().StartsWith("1.0"))
                        return Versions.Api2015_S7_1_0;
                    else
                    {
                        // A body that fails to decode as a string dictionary gives an empty
                        // dictionary, so it falls through to Unknown instead of throwing.
                        var status = AKJson.DecodeOrNull<Dictionary<string, string>>(responseText) ?? new Dictionary<string, string>();
                        if(status.ContainsKey("version"))
                        {
                            responseText = status["version"] ?? "";
                            // Versions starting "2." or "4." map to the newer API; any other
                            // value, such as "3.1", ends in Unknown.
                            if(responseText.StartsWith("2."))
                                return Versions.Api2015_S7_1_0;
                            if(responseText.StartsWith("4."))
                                return Versions.Api2015_S7_1_0;
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // This branch returns Api2014 only when the exception carries an HttpWebResponse
                // with 404 or 401; the WebException made by SendForContentAsync has none and is
                // caught by the next clause as SNRequestException.
                var resp = e.Response as HttpWebResponse;
                if(resp != null && (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.Unauthorized))
                    return Versions.Api2014;
                throw new AggregateException(e);
            }
            catch (Exception e) when (e is SNUnauthorizedException || (e as SNRequestException)?.StatusCode == HttpStatusCode.NotFound)
            {
                return Versions.Api2014;
            }
            catch (HttpRequestException e)
            {
                // A 404 reported only through the message text of an HttpRequestException is
                // treated the same as a 404 status.
                if(e.Message.StartsWith("404"))
                    return Versions.Api2014;
                throw new AggregateException(e);
            }
            catch (Exception e)
            {
                GGDebug.LogException(e);
                throw new AggregateException(e);
            }

            return Versions.Unknown;
        }

        /// <summary>
        /// Cancellations and SNRequestException pass silently; any other exception is expected to
        /// be one of the listed network failures, which the debug assertion checks by message
        /// fragment.
        /// </summary>
        private void OnException(string method, string url, string data, Exception ex, CancellationToken token)
        {
            if (ex is SNUnauthorizedException)
            {
                // Clearing the token makes later token-bearing requests trip the assertion in
                // CreateHttpRequest until a new token is stored.
                server.AccessToken = null;
            }
            else if (!(ex is OperationCanceledException) && !(ex is SNRequestException))
            {
                var exMessage = ex.Message;
                GGDebug.Assert(exMessage.Contains("(ReadDone") || exMessage.Contains("(Network is unreachable)")
                               || exMessage.Contains("(The authentication or decryption has failed.)")
                               || (exMessage.StartsWith("Error") && exMessage.Contains("Failure"))
                               , exMessage);
            }
        }
        
        #region Common
        
        public Task<byte[]> DownloadAsync(string url)
        {
            return DownloadAsync(url, CancellationToken.None);
        }

        public async Task<byte[]> DownloadAsync(string url, CancellationToken token)
        {
            return await DownloadBytesAsyncInternal(url, token.Join(DefaultTimeout));
        }

        private async Task<byte[]> DownloadBytesAsyncInternal(string url, CancellationToken token)
        {
            if (scheduler != null) await scheduler;
            token.ThrowIfCancellationRequested();

            // A leading "/" means a server-relative path sent with the token; absolute URLs are
            // sent without any Authorization header, and an invalid one throws here, outside the
            // try, so it skips OnException.
            bool looksLikeRelative = url.StartsWith("/");
            Uri uri = looksLikeRelative ? server.ServerAddress.ToUri(url) : new Uri(url);

            using (var http = CreateHttpClient())
            {
                try
                {
                    using (GGDebug.MeasureOne("GET(bytes) " + url))
                    {
                        var request = CreateHttpRequest(HttpMethod.Get, uri, looksLikeRelative);
                        var response = await SendForBytesAsync(http, request, token);
                        return response;
                    }

                }
                catch (Exception ex)
                {
                    OnException("GET(bytes)", url, "", ex, token);
                    // Every failure, cancellation included, reaches the caller as an
                    // AggregateException whose inner exception is the original.
                    throw new AggregateException(ex);
                }
            }
        }
        
        public Task<string> DownloadStringAsync(string url)
        {
            return DownloadStringAsync(url, CancellationToken.None);
        }

        public async Task<string> DownloadStringAsync(string url, CancellationToken token)
        {
            return await DownloadStringAsyncInternal(url, token.Join(DefaultTimeout));
        }

        private async Task<string> DownloadStringAsyncInternal(string url, CancellationToken token)
        {
            // There is no early cancellation check here, so an already cancelled token surfaces
            // from SendAsync inside the try and passes through OnException.
            if (scheduler != null) await scheduler;
            
            bool looksLikeRelative = url.StartsWith("/");
            Uri uri = looksLikeRelative ? server.ServerAddress.ToUri(url) : new Uri(url);
            using (var http = CreateHttpClient())
            {
                try
                {
                    var request = CreateHttpRequest(HttpMethod.Get, uri, looksLikeRelative);

                    var responseText = await SendForStringAsync(http, request, token);
                    return responseText;
                }
                catch (Exception ex)
                {
                    OnException("GET(string)", url, "", ex, token);
                    throw new AggregateException(ex);
                }
            }
        }

        #endregion

        #region Get

        public Task<string> GetRequestAsync(string path, params string[][] args)
        {
            return GetRequestAsync(path, CancellationToken.None, args);
        }

        public async Task<string> GetRequestAsync(string path, CancellationToken token, params string[][] args)
        {
            // Each arg is a name and value pair joined as given, with no escaping;
            // {{"a","1"},{"b","2"}} gives "?a=1&b=2", and an inner array shorter than two throws.
            string query = args.Length == 0 
                ? "" 
                : "?" + string.Join("&", args.Select(it => it[0] + "=" + it[1]));
            Uri uri = server.ServerAddress.ToUri(path + query);

            return await GetRequestAsyncInternal(uri, token.Join(DefaultTimeout));
        }


        private async Task<string> GetRequestAsyncInternal(Uri uri, CancellationToken token)
        {
            if (scheduler != null) await scheduler;

            using (var http = CreateHttpClient())
            {
                try
                {
                    using (GGDebug.MeasureOne("GET " + uri))
                    {
                        // GET requests built here always carry the access token.
                        var request = CreateHttpRequest(HttpMethod.Get, uri, true);

                        string responseText = await SendForStringAsync(http, request, token);
                        return responseText;
                    }
                }
                catch (Exception ex)
                {
                    OnException("GET", uri.ToString(), "", ex, token);
                    throw new AggregateException(ex);
                }
            }
        }
        #endregion

        #region Post

        public Task<string> PostJsonAsync(string path, string json)
        {
            return PostJsonAsync(path, CancellationToken.None, json);
        }

        public async Task<string> PostJsonAsync(string path, CancellationToken token, string json)
        {
            Uri uri = server.ServerAddress.ToUri(path);
            // The json string is sent unchanged as the body.
            return await PostRequestAsyncInternal("POST", uri, json, ContentTypeApplicationJson, token.Join(DefaultTimeout));
        }

        public Task<string> PostRequestAsync(string path, params string[][] args)
        {
            return PostRequestAsync(path, CancellationToken.None, args);
        }

        public async Task<string> PostRequestAsync(string path, CancellationToken token, params string[][] args)
        {
            // Empty args are allowed only for paths ending in "arm", where the body is the
            // encoding of an empty dictionary.
            GGDebug.Assert(args.Length > 0 || (path ?? "").EndsWith("arm"));
            Uri uri = server.ServerAddress.ToUri(path);
            // Pairs become a dictionary before encoding, so a repeated name throws
            // ArgumentException and only the first two entries of each pair are used.
            string data = AKJson.Encode(args.ToDictionary(it => it[0], it => it[1]));

            return await PostRequestAsyncInternal("POST", uri, data, ContentTypeApplicationJson, token.Join(DefaultTimeout));
        }
        
        public Task<string> PostFormRequestAsync(string path, params string[][] args)
        {
            return PostFormRequestAsync(path, CancellationToken.None, args);
        }

        public async Task<string> PostFormRequestAsync(string path, CancellationToken token, params string[][] args)
        {
            Uri uri = server.ServerAddress.ToUri(path);
            // Form bodies are joined as name=value pairs with "&" and no escaping, so a value
            // containing "&" or "=" changes the parsed fields.
            string data = string.Join("&", args.Select(it => it[0] + "=" + it[1]));
            
            return await PostRequestAsyncInternal("POST", uri, data, ContentTypeApplicationXWwwFormUrlencoded, token.Join(DefaultTimeout));
        }

        /// <summary>
        /// POST, PUT and relative DELETE all go through here; the token is always attached, and
        /// null data sends no body, so contentType is then ignored.
        /// </summary>
        private async Task<string> PostRequestAsyncInternal(string method, Uri uri, string data, string contentType, CancellationToken token)
        {
            if (scheduler != null) await scheduler;
            token.ThrowIfCancellationRequested();

            using (var http = CreateHttpClient())
            {
                try
                {
                    using (GGDebug.MeasureOne(method + " " + uri))
                    {
                        var request = CreateHttpRequest(new HttpMethod(method), uri, true);
                        // Content is UTF-8 with the given media type, giving for example
                        // "application/json; charset=utf-8".
                        if (data != null)
                        {
                            request.Content = new StringContent(data, Encoding.UTF8, contentType);
                        }
                        string responseText = await SendForStringAsync(http, request, token);
                        return responseText;
                    }
                }
                catch (Exception ex)
                {
                    OnException(method, uri.ToString(), "", ex, token);
                    throw new AggregateException(ex);
                }
            }
        }

        #endregion

        #region Put
        public Task<string> PutRequestAsync(string path, params string[][] args)
        {
            return PutRequestAsync(path, CancellationToken.None, args);
        }

        public async Task<string> PutRequestAsync(string path, CancellationToken token, params string[][] args)
        {
            Uri uri = server.ServerAddress.ToUri(path);
            string data = AKJson.Encode(args.ToDictionary(it => it[0], it => it[1]));

            // PUT reuses the POST path with a JSON body built the same way as PostRequestAsync.
            return await PostRequestAsyncInternal("PUT", uri, data, ContentTypeApplicationJson, token.Join(DefaultTimeout));
        }
        
        [Obsolete]
        public Task<string> PutFormRequestAsync(string path, params string[][] args)
        {
            return PutFormRequestAsync(path, CancellationToken.None, args);
        }

        [Obsolete]
        public async Task<string> PutFormRequestAsync(string path, CancellationToken token, params string[][] args)
        {
            Uri uri = server.ServerAddress.ToUri(path);
            string data = string.Join("&", args.Select(it => it[0] + "=" + it[1]));

            // Same as the JSON PUT but with a form-encoded body.
            return await PostRequestAsyncInternal("PUT", uri, data, ContentTypeApplicationXWwwFormUrlencoded, token.Join(DefaultTimeout));
        }
        #endregion

        #region Delete

        public Task<string> DeleteRequestAsync(string path)
        {
            return DeleteRequestAsync(path, CancellationToken.None);
        }

        public async Task<string> DeleteRequestAsync(string url, CancellationToken token)
        {
            // The relative test differs from the download methods: anything not starting with
            // "http:" or "https:" is relative, so "devices/5" is resolved against the server and
            // sent with the token.
            bool looksLikeRelative = !(url.StartsWith("http:") || url.StartsWith("https:"));
            if(looksLikeRelative)
                return await PostRequestAsyncInternal("DELETE", server.ServerAddress.ToUri(url), null, null, token.Join(DefaultTimeout));

            Uri uri = new Uri(url);

            // The absolute branch repeats the scheduler wait and cancellation check of the
            // internal method but sends no Authorization header.
            if (scheduler != null) await scheduler;
            token.ThrowIfCancellationRequested();

            using (var http = CreateHttpClient())
            {
                try
                {
                    using (GGDebug.MeasureOne("DELETE " + uri))
                    {
                        var request = CreateHttpRequest(HttpMethod.Delete, uri, false);

                        string responseText = await SendForStringAsync(http, request, token);
                        return responseText;
                    }
                }
                catch (Exception ex)
                {
                    OnException("DELETE", uri.ToString(), "", ex, token);
                    throw new AggregateException(ex);
                }
            }
        }
        
        #endregion
    }
}
