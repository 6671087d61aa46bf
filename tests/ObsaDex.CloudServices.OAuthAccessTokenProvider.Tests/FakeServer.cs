/*
 * Stands in as the HttpMessageHandler under test clients. Client() wraps the same handler each
 * time, so every client shares one Requests list. SendAsync reads the body, records it, waits and
 * answers. Form parses a recorded body, and Json, Token and Jwt build the answers the tests
 * compare against.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider.Tests
{
    /// <summary>
    /// Plays the identity server and the APIs: records each request and answers it with the given function.
    /// </summary>
    public class FakeServer : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _answer;

        public FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer)
        {
            _answer = answer;
        }

        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new List<(HttpRequestMessage, string)>();

        /// <summary>
        /// Parses a recorded body as URL-encoded fields; a field that was not sent gives null.
        /// </summary>
        public NameValueCollection Form(int index) => HttpUtility.ParseQueryString(Requests[index].Body);

        public HttpClient Client() => new HttpClient(this);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            // The lock is needed because concurrent callers, as in the
            // ThreadSafeAccessTokenProvider test, add to the list at the same time.
            lock (Requests)
            {
                Requests.Add((request, body));
            }
            // Keeps each request in flight for 20 ms, so concurrent callers arrive while the first
            // is still pending.
            await Task.Delay(20, cancellationToken);
            return _answer(request, body);
        }

        public static HttpResponseMessage Json(HttpStatusCode status, object body) =>
            new HttpResponseMessage(status) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };

        /// <summary>
        /// A token server's answer: the access token is an unsigned JWT whose jti is the given id.
        /// </summary>
        public static HttpResponseMessage Token(string id, int expiresIn = 3600, string refreshToken = null) =>
            Json(HttpStatusCode.OK, new { access_token = Jwt(new { jti = id }), token_type = "Bearer", expires_in = expiresIn, refresh_token = refreshToken, scope = "tsc.default offline_access" });

        /// <summary>
        /// An unsigned JWT: header alg none, an encoded claims part, and an empty signature after
        /// the last dot. The same claims always serialize to the same string.
        /// </summary>
        public static string Jwt(object claims) =>
            Base64UrlEncoder.Encode(JsonConvert.SerializeObject(new { alg = "none", typ = "JWT" })) + "." + Base64UrlEncoder.Encode(JsonConvert.SerializeObject(claims)) + ".";
    }
}
