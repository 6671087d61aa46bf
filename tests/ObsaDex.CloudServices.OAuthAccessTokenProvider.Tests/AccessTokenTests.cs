/*
 * Checks ObsaDexAccessToken: built from a token response, claims in the JWT access token win over
 * the legacy response fields, which fill only what the JWT lacks; a copy can also be made for
 * public clients.
 */
using System;
using Xunit;

#pragma warning disable CS0618 // the legacy STS response fields are obsolete, and still read

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider.Tests
{
    public class AccessTokenTests
    {
        [Fact]
        public void ClaimsComeFromTheJwtThenFromLegacyFields()
        {
            // The JWT's obsadex_id u1 beats the legacy-id field, while DisplayName, absent from
            // the JWT, comes from the legacy field. The space-separated scope becomes
            // comma-separated.
            var token = ObsaDexAccessTokenHelper.ConvertFromStsTokenResponseBody(new TokenResponse {
                AccessToken = FakeServer.Jwt(new { obsadex_id = "u1", email = "ann@test", client_id = "client", client_group_id = "group" }),
                RefreshToken = "r1",
                ExpiresIn = 60,
                TokenType = "Bearer",
                Scope = "tsc.default offline_access",
                ObsaDexId = "legacy-id",
                DisplayName = "Ann",
                IsActivated = "True",
            });

            Assert.Equal(("u1", "ann@test", "Ann", "True", "client", "group", "tsc.default,offline_access", "r1"),
                (token.ObsadexId, token.EmailAddress, token.DisplayName, token.IsActivated, token.ClientId, token.ClientGroupId, token.Scope, token.RefreshToken));
            Assert.False(token.IsExpired());
            // ExpiresIn 60 counts from creation, so the token is valid now and expired 61 seconds
            // later.
            Assert.True(token.WillBeExpiredIn(TimeSpan.FromSeconds(61)));
        }

        [Fact]
        public void ClientSafeTokenCopiesAllButTheRefreshTokenAndRefusesTrustedOrAdminScopes()
        {
            var token = new ObsaDexAccessToken {
                AccessToken = "a", RefreshToken = "r", CreationTime = DateTime.Now, ExpiresIn = 60, TokenType = "Bearer", Scope = "tsc.default,offline_access",
                ObsadexId = "u1", EmailAddress = "ann@test", DisplayName = "Ann", IsActivated = "True", ClientId = "client", ClientGroupId = "group",
            };

            var safe = token.ToPublicClientSafeAccessToken();

            Assert.IsNotType<ObsaDexAccessToken>(safe);
            Assert.Equal((token.AccessToken, token.CreationTime, token.ExpiresIn, token.TokenType, token.Scope, token.ObsadexId, token.EmailAddress, token.DisplayName, token.IsActivated, token.ClientId, token.ClientGroupId),
                (safe.AccessToken, safe.CreationTime, safe.ExpiresIn, safe.TokenType, safe.Scope, safe.ObsadexId, safe.EmailAddress, safe.DisplayName, safe.IsActivated, safe.ClientId, safe.ClientGroupId));

            // A scope naming obsadex.Trusted.read, or admin, makes the public copy throw
            // InvalidScopeException; scope entries may be separated by comma-space or by a space.
            token.Scope = "tsc.default, obsadex.Trusted.read";
            Assert.Throws<InvalidScopeException>(() => token.ToPublicClientSafeAccessToken());
            token.Scope = "openid admin";
            Assert.Throws<InvalidScopeException>(() => token.ToPublicClientSafeAccessToken());
        }
    }
}
