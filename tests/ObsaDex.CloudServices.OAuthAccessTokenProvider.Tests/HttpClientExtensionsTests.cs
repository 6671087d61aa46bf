/*
 * Tests the HttpClient extension methods that send JSON, form and multipart requests through a
 * token provider. Server answers token requests with a token and echoes every other request back
 * as JSON. Each test reads what was actually sent from that echo, and one provider serves all the
 * calls.
 */
using Microsoft.Rest;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider.Tests
{
    public class HttpClientExtensionsTests
    {
        private static readonly Uri _apiUrl = new Uri("http://api.test/api/items");

        /// <summary>
        /// Answers token requests with a token, and API requests with their method, headers and body.
        /// </summary>
        private static FakeServer Server() => new FakeServer((request, body) =>
            request.RequestUri.AbsolutePath == "/oauth/token"
                ? FakeServer.Token("t1")
                : FakeServer.Json(request.RequestUri.Query == "?fail" ? HttpStatusCode.NotFound : HttpStatusCode.OK, new {
                    method = request.Method.Method,
                    authorization = request.Headers.Authorization?.ToString(),
                    trace = request.Headers.GetValues("X-Trace").Single(),
                    contentType = request.Content?.Headers.ContentType?.MediaType,
                    body,
                }));

        /// <summary>
        /// Token requests go to identity.test/oauth/token, which the same FakeServer answers with
        /// the Server function.
        /// </summary>
        private static IOauth2AccessTokenProvider Provider(FakeServer server) =>
            new ResourceOwnerPasswordCredentialAccessTokenProvider(new OAuthClientConfig("client", "secret", new Uri("http://identity.test/oauth/token")), server.Client(), "ann@test", "pw");

        private static readonly IList<(string, string)> _headers = new List<(string, string)> { ("X-Trace", "abc") };

        [Fact]
        public async Task RequestsCarryTheBearerHeaderTheAdditionalHeadersAndTheirBody()
        {
            var server = Server();
            var client = server.Client();
            var provider = Provider(server);
            var bearer = "Bearer " + FakeServer.Jwt(new { jti = "t1" });

            // The anonymous object body is sent as JSON with the PUT method.
            var json = (await client.ExecuteRequestAsync<JObject>(_apiUrl, HttpMethod.Put, new { name = "x" }, provider, _headers)).Body;
            Assert.Equal(("PUT", bearer, "abc", "application/json"), ((string)json["method"], (string)json["authorization"], (string)json["trace"], (string)json["contentType"]));
            Assert.Equal("x", (string)JObject.Parse((string)json["body"])["name"]);

            // A form request defaults to POST with URL-encoded content, so the dictionary arrives
            // as a=1.
            var form = (await client.ExecuteFormDataRequestAsync<JObject>(_apiUrl, new Dictionary<string, string> { ["a"] = "1" }, provider, _headers)).Body;
            Assert.Equal(("POST", bearer, "application/x-www-form-urlencoded", "a=1"), ((string)form["method"], (string)form["authorization"], (string)form["contentType"], (string)form["body"]));

            // Each tuple is name, file name and value. Bytes 65 and 66 with a file name become a
            // file part reading AB, and ("count", null, 3) becomes a plain field reading 3.
            var upload = (await client.ExecuteFileUploadRequestAsync(_apiUrl, HttpMethod.Post, new (string, string, object)[] { ("file", "f.bin", new byte[] { 65, 66 }), ("count", null, 3) }, provider, _headers)).Body;
            var uploaded = JObject.Parse(upload);
            Assert.Equal((bearer, "multipart/form-data"), ((string)uploaded["authorization"], (string)uploaded["contentType"]));
            Assert.Matches("name=file; filename=f.bin(.|\\s)*AB(.|\\s)*name=count\\s+3", (string)uploaded["body"]);

            // Three authorized requests fetched one token, so the valid token was reused.
            Assert.Single(server.Requests, r => r.Request.RequestUri.AbsolutePath == "/oauth/token");
        }

        [Fact]
        public async Task FailureStatusThrowsHttpOperationExceptionOrTheTranslatedOne()
        {
            var server = Server();
            var client = server.Client();
            var failing = new Uri(_apiUrl + "?fail");

            // No provider means no Authorization header. The 404 surfaces as
            // HttpOperationException carrying the response.
            var thrown = await Assert.ThrowsAsync<HttpOperationException>(() => client.ExecuteRequestAsync(failing, HttpMethod.Get, additionalHeaders: _headers));
            Assert.Equal(HttpStatusCode.NotFound, thrown.Response.StatusCode);
            // exceptionTranslator replaces the HttpOperationException with the exception it
            // returns, built here from the response content.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => client.ExecuteFormDataRequestAsync(failing, new Dictionary<string, string>(), null, _headers,
                exceptionTranslator: e => new KeyNotFoundException(e.Response.Content)));
        }
    }
}
