/*
 * Sends every server call through Send. Send builds the address from baseUrl plus a relative path,
 * sends any body as UTF-8 JSON and passes the response to a reader delegate; Call<T> is the reader
 * that parses a successful JSON body. Send catches connection failures and timeouts and turns them
 * into default(T), so list calls fall back to empty lists, object calls give null and isOnline
 * gives false. Each call builds and disposes its own HttpClient, and the proxy fields are read
 * whenever a client is built.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Client.Model;
using Client.Model.Requests;
using Newtonsoft.Json;

namespace Client.Services
{
    /// <summary>
    /// Chiamate al server dei corsi; when the server can't be reached, each call gives its empty answer
    /// </summary>
    public static class RestService
    {
        public static string baseUrl = "https://courses.example/";
        public static bool useProxy = false;
        public static string proxyUser;
        public static string proxyPwd;

        /// <summary>
        /// Client HTTP: with useProxy it goes through the system proxy with proxyUser and proxyPwd;
        /// a download has no timeout
        /// </summary>
        public static HttpClient getHttpClient(Uri uri, bool download)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (useProxy)
            {
                handler.UseProxy = true;
                handler.Proxy = WebRequest.GetSystemWebProxy();
                // The credentials come from the static fields at the moment each client is built.
                handler.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPwd);
            }
            HttpClient client = new HttpClient(handler);
            // Downloads get an infinite timeout so that large transfers are not cut off by
            // HttpClient's default limit of 100 seconds.
            if (download)
                client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }

        public static Task<bool> isOnline()
        {
            // Any HTTP answer means the server was reached, but only a success status gives true;
            // an unreachable server gives false, which is Send's default.
            return Send(HttpMethod.Get, "api/ping", null, response => Task.FromResult(response.IsSuccessStatusCode));
        }

        public static Task<AutenticateResponse> Authenticate(AuthenticateRequest request)
        {
            return Call<AutenticateResponse>(HttpMethod.Post, "api/authenticate", request);
        }

        public static Task<AutenticationResponse> TorbeLorAuthenticate(AuthenticateRequest request)
        {
            return Call<AutenticationResponse>(HttpMethod.Post, "api/dealer/authenticate", request);
        }

        /// <summary>
        /// Login EPL: true when accepted, false when refused, null when the server can't be reached
        /// </summary>
        public static Task<bool?> EplAuthenticate(AuthenticateRequest request, int attempt)
        {
            // Send's default for bool? is null, which is how an unreachable server is told apart
            // from a refusal. Any status that is not a success counts as refused.
            return Send<bool?>(HttpMethod.Post, "api/epl/authenticate", request, response => Task.FromResult<bool?>(response.IsSuccessStatusCode));
        }

        public static Task<AutenticateResponse> BraritiaEuropeAuthenticate(AuthenticateRequest request)
        {
            return Call<AutenticateResponse>(HttpMethod.Post, "api/internal/authenticate", request);
        }

        public static async Task<List<Market>> GetMarkets()
        {
            // ?? turns both an error status and an unreachable server, which Call reports as null,
            // into an empty list, so callers see the same result as for an answer with no markets.
            return await Call<List<Market>>(HttpMethod.Get, "api/markets", null) ?? new List<Market>();
        }

        public static async Task<List<Category>> GetCategories(string range)
        {
            // The range code is escaped so it stays one query value, e.g. "A&B" is sent as
            // range=A%26B. A null range makes EscapeDataString throw before any request is sent.
            return await Call<List<Category>>(HttpMethod.Get, "api/categories?range=" + Uri.EscapeDataString(range), null) ?? new List<Category>();
        }

        public static Task<Market> GetCourses(GetCoursesRequest request)
        {
            // Unlike the list calls, this gives null on an error status or when there is no
            // answer, so callers must check for it. RealmService.setMarket ignores null.
            return Call<Market>(HttpMethod.Post, "api/courses", request);
        }

        public static Task TrackResourceUrl(string username, string course, string lang, string action)
        {
            // The reader discards the answer, so the task completes normally whatever the status,
            // even when the server can't be reached.
            return Send<object>(HttpMethod.Post, "api/track", new { username, course, lang, action }, response => Task.FromResult<object>(null));
        }

        /// <summary>
        /// The answer's JSON read as T; an error status or no answer gives null
        /// </summary>
        private static Task<T> Call<T>(HttpMethod method, string path, object body) where T : class
        {
            // A status that is not a success returns null without reading the body. A body that is
            // not valid JSON for T throws from DeserializeObject, and Send does not catch that.
            return Send(method, path, body, async response =>
                response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()) : null);
        }

        private static async Task<T> Send<T>(HttpMethod method, string path, object body, Func<HttpResponseMessage, Task<T>> read)
        {
            // baseUrl is read on every call, so changing it only affects later calls.
            Uri uri = new Uri(baseUrl + path);
            HttpRequestMessage request = new HttpRequestMessage(method, uri);
            // GET calls pass a null body and send no content.
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            try
            {
                // The client and the response are disposed once read returns, so read must finish
                // with the content first; that is why Call awaits ReadAsStringAsync inside the
                // reader.
                using (HttpClient client = getHttpClient(uri, false))
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    return await read(response);
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // Only HttpRequestException and TaskCanceledException are caught, and HttpClient
                // timeouts surface as the latter. default(T) is null for reference types and
                // bool?, and false for bool.
                Console.WriteLine("Server not reached: " + uri);
                return default(T);
            }
        }
    }
}
