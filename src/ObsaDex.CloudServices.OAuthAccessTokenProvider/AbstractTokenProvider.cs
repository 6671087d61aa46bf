/*
 * Caches one access token per provider and hands it out as a bearer header.
 * GetAuthorizationHeadersAsync asks the subclass's GetObsaDexAccessTokenAsync for a token on first
 * use and reuses it while IsExpired is false. Once the token has expired, it posts a refresh_token
 * grant, or reruns the subclass grant if there is no refresh token. HandleErrorsFromResponse turns
 * OAuth error bodies into typed exceptions, even when the status is a success.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    /// Base of the access token providers: keeps the token, reuses it while it is valid and refreshes it when it expires.
    /// </summary>
    public abstract class AbstractTokenProvider : IOauth2AccessTokenProvider
    {
        /// <summary>
        /// offline_access is the OpenID Connect scope that asks the server for a refresh token.
        /// </summary>
        protected readonly string _offlineAccessScope = "offline_access";
        protected string _clientId;
        protected string _clientSecret;
        protected string _audience;
        protected Uri _accessTokenUrl;
        /// <summary>
        /// None of these constructors set _scopes, so it stays null unless a subclass assigns it.
        /// </summary>
        protected IEnumerable<string> _scopes;
        /// <summary>
        /// Null until the first GetAuthorizationHeadersAsync call; each fetch or refresh replaces
        /// it.
        /// </summary>
        private ObsaDexAccessToken _accessToken;

        [Obsolete("This is only used to support legacy ObsaDex STS.  When migrating to Auth0 you should be using OAuthClientConfig.")]
        protected AbstractTokenProvider(AccessTokenRequestConfig config, HttpClient httpClient)
            : this(config.ClientId, config.ClientSecret, config.AccessTokenUrl, null, httpClient)
        {
        }

        protected AbstractTokenProvider(OAuthClientConfig config, HttpClient httpClient)
            : this(config.ClientId, config.ClientSecret, config.TokenUrl, config.Audience, httpClient)
        {
        }

        private AbstractTokenProvider(string clientId, string clientSecret, Uri accessTokenUrl, string audience, HttpClient httpClient)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _accessTokenUrl = accessTokenUrl;
            _audience = audience;
            HttpClient = httpClient;
            // Copied once from the client, so later changes to HttpClient.Timeout do not reach it;
            // this is the timeout passed to refresh requests.
            Timeout = httpClient.Timeout;
        }

        protected HttpClient HttpClient { get; }

        /// <inheritdoc />
        public string ClientId => _clientId;

        /// <inheritdoc />
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Passed to ToFormData, which joins scopes with it; with the comma, a.read and b.write
        /// become a.read,b.write.
        /// </summary>
        protected virtual string ScopesDelimiter => ScopesDelimiters.Comma;

        /// <summary>
        /// Requests a new access token with the provider's own grant.
        /// </summary>
        protected abstract Task<ObsaDexAccessToken> GetObsaDexAccessTokenAsync();

        /// <inheritdoc />
        public async Task<AuthorizationHeaders> GetAuthorizationHeadersAsync()
        {
            if (_accessToken == null)
            {
                _accessToken = await GetObsaDexAccessTokenAsync().ConfigureAwait(false);
            }
            else if (_accessToken.IsExpired())
            {
                // Refresh is chosen only when the cached token has a refresh token. The catch
                // filter sees _accessToken unchanged by the failed assignment, so only a refused
                // refresh falls back to the grant. An invalid_grant from the grant itself
                // propagates.
                try
                {
                    _accessToken = string.IsNullOrEmpty(_accessToken.RefreshToken)
                        ? await GetObsaDexAccessTokenAsync().ConfigureAwait(false)
                        : await RefreshObsaDexAccessTokenAsync(_accessToken.RefreshToken).ConfigureAwait(false);
                }
                catch (InvalidGrantException) when (!string.IsNullOrEmpty(_accessToken.RefreshToken))
                {
                    // the refresh token was refused: fall back to the provider's own grant
                    _accessToken = await GetObsaDexAccessTokenAsync().ConfigureAwait(false);
                }
            }

            return new AuthorizationHeaders(_accessToken.AccessToken);
        }

        private async Task<ObsaDexAccessToken> RefreshObsaDexAccessTokenAsync(string refreshToken)
        {
            // A refresh posts only refresh_token, client_id, client_secret and grant_type, with no
            // scope or audience.
            var requestBody = new TokenRequest {
                RefreshToken = refreshToken,
                ClientId = _clientId,
                ClientSecret = _clientSecret,
                GrantType = "refresh_token",
            };

            try
            {
                using (var accessTokenResponse = await HttpClient.ExecuteFormDataRequestAsync<TokenResponse>(_accessTokenUrl, requestBody.ToFormData(ScopesDelimiter), timeout: Timeout).ConfigureAwait(false))
                {
                    // An OAuth error body can come with a success status, so it is checked before
                    // conversion; email is null because a refresh names no user.
                    HandleErrorsFromResponse(accessTokenResponse.Response.Content.AsString(), null);
                    var accessToken = ObsaDexAccessTokenHelper.ConvertFromStsTokenResponseBody(accessTokenResponse.Body);
                    // A response without a new refresh token keeps the old one, so the next expiry
                    // can refresh again.
                    accessToken.RefreshToken = accessToken.RefreshToken ?? refreshToken;
                    return accessToken;
                }
            }
            catch (HttpOperationException e)
            {
                // On a failure status, a known OAuth error throws its typed exception. Anything
                // else, including non-JSON content, becomes UnexpectedServerResponseException
                // wrapping the HTTP exception.
                HandleErrorsFromResponse(e.Response.Content, null);
                throw new UnexpectedServerResponseException($"Unexpected response. Response Content: {e.Response.Content}", e);
            }
        }

        /// <summary>
        /// Throws the exception that matches an OAuth error in the response; returns when there is none.
        /// </summary>
        protected void HandleErrorsFromResponse(string responseContent, string email)
        {
            JObject body;
            try
            {
                body = JObject.Parse(responseContent);
            }
            catch (JsonException)
            {
                // Content that is not JSON is left for the caller to report.
                return;
            }

            var description = (string)body["error_description"];
            // A missing error field, or an unlisted code such as invalid_request, matches no case
            // and returns.
            switch ((string)body["error"])
            {
                case "invalid_grant":
                    throw new InvalidGrantException(email == null ? $"Invalid grant: {description}" : $"Invalid grant for {email}: {description}");
                case "invalid_client":
                    throw new InvalidClientException($"Invalid client: {description}");
                case "invalid_scope":
                    throw new InvalidScopeException($"Invalid scope: {description}");
            }
        }
    }
}
