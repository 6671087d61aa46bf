/*
 * Drives each provider against a FakeServer whose handler records every request. The tests check
 * the form posted to the token URL, the bearer header produced, and when a token is reused,
 * refreshed or requested again. They also check which exception each error answer raises. Answers
 * with expiresIn 0 make the next call see an expired token.
 */
using Microsoft.Rest;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

#pragma warning disable CS0618 // the legacy STS constructors are obsolete, and still a job

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider.Tests
{
    public class AccessTokenProviderTests
    {
        private static readonly Uri _tokenUrl = new Uri("http://identity.test/oauth/token");
        private static readonly Uri _redirectUri = new Uri("http://app.test/callback");
        private static readonly OAuthClientConfig _config = new OAuthClientConfig("client", "secret", _tokenUrl);
        /// <summary>
        /// The legacy config carries its own RedirectUri, which the legacy authorization-code
        /// provider sends as redirect_uri.
        /// </summary>
        private static readonly AccessTokenRequestConfig _legacyConfig = new AccessTokenRequestConfig {
            ClientId = "client", ClientSecret = "secret", AccessTokenUrl = new Uri("http://sts.test/token"), RedirectUri = _redirectUri
        };

        /// <summary>
        /// Fetches headers the way a request sender would and reads back the single Authorization
        /// value; against a valid cached token this sends no request.
        /// </summary>
        private static async Task<string> BearerOf(IOauth2AccessTokenProvider provider)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://api.test/");
            (await provider.GetAuthorizationHeadersAsync()).PopulateRequestHeaders(request);
            return request.Headers.GetValues("Authorization").Single();
        }

        /// <summary>
        /// No scopes gives the default tsc.default; given scopes are comma-joined. offline_access
        /// is appended in both cases.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "tsc.default,offline_access")]
        [InlineData(new[] { "a.read", "b.write" }, "a.read,b.write,offline_access")]
        public async Task PasswordGrantPostsCredentialsAndGivesBearerHeader(string[] scopes, string expectedScope)
        {
            var server = new FakeServer((r, b) => FakeServer.Token("t1"));
            var provider = new ResourceOwnerPasswordCredentialAccessTokenProvider(_config, server.Client(), "ann@test", "pw", scopes);

            Assert.Equal("Bearer " + FakeServer.Jwt(new { jti = "t1" }), await BearerOf(provider));

            var form = server.Form(0);
            Assert.Equal(_tokenUrl, server.Requests[0].Request.RequestUri);
            Assert.Equal(HttpMethod.Post, server.Requests[0].Request.Method);
            Assert.Equal(("client", "secret", "password", "ann@test", "pw", "https://apis.obsadex.com", expectedScope),
                (form["client_id"], form["client_secret"], form["grant_type"], form["username"], form["password"], form["audience"], form["scope"]));
        }

        [Fact]
        public async Task LegacyPasswordGrantPostsWithoutAudienceOrScope()
        {
            var server = new FakeServer((r, b) => FakeServer.Token("t1"));
            var provider = new ResourceOwnerPasswordCredentialAccessTokenProvider(_legacyConfig, server.Client(), "ann@test", "pw");

            await provider.GetAuthorizationHeadersAsync();

            Assert.Equal(_legacyConfig.AccessTokenUrl, server.Requests[0].Request.RequestUri);
            // Exact body: the legacy config gives no audience or scope field, and the @ in the
            // username is form-encoded as %40.
            Assert.Equal("client_id=client&client_secret=secret&grant_type=password&username=ann%40test&password=pw", server.Requests[0].Body);
        }

        [Fact]
        public async Task AuthorizationCodeIsExchangedOnceThenTheGrantRunsWithoutIt()
        {
            // Every answer expires at once and has no refresh token, so the second call reruns the
            // grant. The code is single-use, so the second form must omit it.
            var server = new FakeServer((r, b) => FakeServer.Token("t1", expiresIn: 0));
            var provider = new SimpleAccessTokenProvider("code1", _config, _redirectUri, server.Client());

            await provider.GetAuthorizationHeadersAsync();
            await provider.GetAuthorizationHeadersAsync();

            Assert.Equal("code=code1&client_id=client&client_secret=secret&grant_type=authorization_code&redirect_uri=http%3A%2F%2Fapp.test%2Fcallback", server.Requests[0].Body);
            Assert.Null(server.Form(1)["code"]);

            var legacy = new SimpleAccessTokenProvider("code2", _legacyConfig, server.Client());
            await legacy.GetAuthorizationHeadersAsync();
            Assert.Equal(_legacyConfig.AccessTokenUrl, server.Requests[2].Request.RequestUri);
            Assert.Equal(("code2", "http://app.test/callback"), (server.Form(2)["code"], server.Form(2)["redirect_uri"]));
        }

        /// <summary>
        /// Sets _scopes directly, since this constructor takes none. The form below expects them
        /// space-joined, unlike the comma-joined password-grant scope.
        /// </summary>
        private class ScopedPkceProvider : SimplePkceAccessTokenProvider
        {
            public ScopedPkceProvider(HttpClient httpClient, string codeVerifier)
                : base("code1", _config, _redirectUri, httpClient, codeVerifier)
            {
                _scopes = new[] { "openid", "offline_access" };
            }
        }

        /// <summary>
        /// With a verifier, code_verifier is sent and client_secret is not. With a null verifier,
        /// or the legacy config, the secret is sent instead.
        /// </summary>
        [Fact]
        public async Task PkceSendsTheVerifierOrElseTheSecret()
        {
            var server = new FakeServer((r, b) => FakeServer.Token("t1"));

            await new ScopedPkceProvider(server.Client(), "verifier").GetAuthorizationHeadersAsync();
            await new SimplePkceAccessTokenProvider("code2", _config, _redirectUri, server.Client(), null).GetAuthorizationHeadersAsync();
            await new SimplePkceAccessTokenProvider("code3", _legacyConfig, server.Client()).GetAuthorizationHeadersAsync();

            var withVerifier = server.Form(0);
            Assert.Equal(("code1", "authorization_code", "verifier", null, "https://apis.obsadex.com", "openid offline_access", "http://app.test/callback"),
                (withVerifier["code"], withVerifier["grant_type"], withVerifier["code_verifier"], withVerifier["client_secret"], withVerifier["audience"], withVerifier["scope"], withVerifier["redirect_uri"]));
            Assert.Equal(("secret", null), (server.Form(1)["client_secret"], server.Form(1)["code_verifier"]));
            Assert.Equal(("code3", "secret"), (server.Form(2)["code"], server.Form(2)["client_secret"]));
        }

        [Fact]
        public async Task ValidTokenIsReusedAndExpiredOneIsRefreshedKeepingTheRefreshToken()
        {
            // Trace: the first call gets t1, with refresh token r1, expired. The second refreshes
            // with r1 and gets t2, expired and with no refresh token, so r1 is kept. The third
            // refreshes with r1 again and gets t3. BearerOf then reuses t3, which is valid for
            // 3600 seconds, so there are three requests in all.
            var answers = new[] {
                FakeServer.Token("t1", expiresIn: 0, refreshToken: "r1"),
                FakeServer.Token("t2", expiresIn: 0),
                FakeServer.Token("t3"),
            };
            var count = 0;
            var server = new FakeServer((r, b) => answers[count++]);
            var provider = new ResourceOwnerPasswordCredentialAccessTokenProvider(_config, server.Client(), "ann@test", "pw");

            await provider.GetAuthorizationHeadersAsync();
            await provider.GetAuthorizationHeadersAsync();
            await provider.GetAuthorizationHeadersAsync();
            Assert.Equal("Bearer " + FakeServer.Jwt(new { jti = "t3" }), await BearerOf(provider));

            Assert.Equal(3, server.Requests.Count);
            Assert.Equal("refresh_token=r1&client_id=client&client_secret=secret&grant_type=refresh_token", server.Requests[1].Body);
            Assert.Equal("refresh_token=r1&client_id=client&client_secret=secret&grant_type=refresh_token", server.Requests[2].Body);
        }

        /// <summary>
        /// invalid_request is not one of the mapped errors, so it ends as
        /// UnexpectedServerResponseException.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.BadRequest, "invalid_grant", typeof(InvalidGrantException))]
        [InlineData(HttpStatusCode.Unauthorized, "invalid_client", typeof(InvalidClientException))]
        [InlineData(HttpStatusCode.BadRequest, "invalid_scope", typeof(InvalidScopeException))]
        [InlineData(HttpStatusCode.BadRequest, "invalid_request", typeof(UnexpectedServerResponseException))]
        public async Task OAuthErrorsThrowTheirExceptions(HttpStatusCode status, string error, Type expected)
        {
            var server = new FakeServer((r, b) => FakeServer.Json(status, new { error, error_description = "refused" }));
            var provider = new ResourceOwnerPasswordCredentialAccessTokenProvider(_config, server.Client(), "ann@test", "pw");

            var thrown = await Assert.ThrowsAnyAsync<Exception>(provider.GetAuthorizationHeadersAsync);

            Assert.Equal(expected, thrown.GetType());
            Assert.Contains("refused", thrown.Message);
        }

        [Fact]
        public async Task ErrorAnsweredWithSuccessStatusNamesTheEmail()
        {
            // The error arrives with status 200, so only the body check catches it; the password
            // grant puts the user's email in the message.
            var server = new FakeServer((r, b) => FakeServer.Json(HttpStatusCode.OK, new { error = "invalid_grant", error_description = "wrong password" }));
            var provider = new ResourceOwnerPasswordCredentialAccessTokenProvider(_config, server.Client(), "ann@test", "pw");

            var thrown = await Assert.ThrowsAsync<InvalidGrantException>(provider.GetAuthorizationHeadersAsync);

            Assert.Contains("ann@test", thrown.Message);
            Assert.IsAssignableFrom<AccessTokenRequestFailedException>(thrown);
        }

        [Fact]
        public async Task NonJsonFailureThrowsFromEveryGrantAndRefusedRefreshFallsBackToTheGrant()
        {
            var failing = new FakeServer((r, b) => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") });
            var thrown = await Assert.ThrowsAsync<UnexpectedServerResponseException>(
                new SimpleAccessTokenProvider("code1", _config, _redirectUri, failing.Client()).GetAuthorizationHeadersAsync);
            Assert.IsType<HttpOperationException>(thrown.InnerException);
            await Assert.ThrowsAsync<UnexpectedServerResponseException>(
                new SimplePkceAccessTokenProvider("code1", _config, _redirectUri, failing.Client(), "verifier").GetAuthorizationHeadersAsync);

            var count = 0;
            // Trace: the password grant gives t0, expired, with refresh token r1. BearerOf
            // refreshes with r1, the server answers invalid_grant, and the provider falls back to
            // the password grant, which gives t1.
            var refreshRefused = new FakeServer((r, b) => b.Contains("grant_type=refresh_token")
                ? FakeServer.Json(HttpStatusCode.BadRequest, new { error = "invalid_grant" })
                : FakeServer.Token("t" + count++, expiresIn: 0, refreshToken: "r1"));
            var provider = new ResourceOwnerPasswordCredentialAccessTokenProvider(_config, refreshRefused.Client(), "ann@test", "pw");
            await provider.GetAuthorizationHeadersAsync();
            Assert.Equal("Bearer " + FakeServer.Jwt(new { jti = "t1" }), await BearerOf(provider));
            Assert.Equal(new[] { "password", "refresh_token", "password" }, Enumerable.Range(0, 3).Select(i => refreshRefused.Form(i)["grant_type"]));
        }

        [Fact]
        public async Task ThreadSafeProviderServesConcurrentCallersWithOneRequest()
        {
            var server = new FakeServer((r, b) => FakeServer.Token("t1"));
            var inner = new ResourceOwnerPasswordCredentialAccessTokenProvider(_config, server.Client(), "ann@test", "pw");
            using (var provider = new ThreadSafeAccessTokenProvider(inner))
            {
                // Five callers run at once; FakeServer's 20 ms delay keeps the first token request
                // pending while the others arrive. Only one request is expected.
                var bearers = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => Task.Run(() => BearerOf(provider))));

                Assert.Single(server.Requests);
                Assert.All(bearers, bearer => Assert.Equal("Bearer " + FakeServer.Jwt(new { jti = "t1" }), bearer));
                // The wrapper's Timeout setter and ClientId go through to the inner provider.
                provider.Timeout = TimeSpan.FromSeconds(7);
                Assert.Equal(("client", TimeSpan.FromSeconds(7)), (provider.ClientId, inner.Timeout));
            }
        }
    }
}
