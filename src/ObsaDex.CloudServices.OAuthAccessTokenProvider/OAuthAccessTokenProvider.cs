using Microsoft.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    public class OAuthClientConfig
    {
        private static readonly string _defaultAuth0Audience = "https://apis.obsadex.com";

        public OAuthClientConfig(string clientId, string clientSecret, Uri tokenUrl, string audience)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            TokenUrl = tokenUrl;
            Audience = audience;
        }

        /// <summary>
        /// Uses the default audience when none is given.
        /// </summary>
        public OAuthClientConfig(string clientId, string clientSecret, Uri tokenUrl)
            : this(clientId, clientSecret, tokenUrl, _defaultAuth0Audience)
        {
        }

        public string Audience { get; }
        public string ClientId { get; }
        public string ClientSecret { get; }
        public Uri TokenUrl { get; }
    }

    public class OAuthConstants
    {
        public static readonly string OAuthVersionPath = "/OAuth/2/31-V2/";

        /// <summary>
        /// Comma is the default scope separator, and the PKCE provider uses space.
        /// </summary>
        public class ScopesDelimiters
        {
            public static string Comma { get => ","; }

            public static string Space { get => " "; }
        }

        public static class HeaderNames
        {
            public static string OnBehalfOf { get => "On-Behalf-Of"; }

            public static string Authorization { get => "Authorization"; }

            public static string Bearer { get => "Bearer"; }
        }
    }

    /// <summary>
    /// Access token producer to use with resource owner password credentials grant (a.k.a. Password Grant)
    /// This should be used when the client has a username and password that will grant an access token in exchange.
    /// It's best if the client can use a different flow since all usernames and passwords be known by client code.
    /// </summary>
    public class ResourceOwnerPasswordCredentialAccessTokenProvider : AbstractTokenProvider
    {
        /// <summary>
        /// Requested when the caller gives no scopes.
        /// </summary>
        private const string _tscDefaultScope = "tsc.default";
        private readonly string _email;
        private readonly string _password;

        /// <summary>
        /// This constructor assigns no scopes, so _scopes stays null.
        /// </summary>
        [Obsolete("This is only used to support legacy ObsaDex STS.  When migrating to Auth0 you should be using OAuthClientConfig.")]
        public ResourceOwnerPasswordCredentialAccessTokenProvider(
            AccessTokenRequestConfig config,
            HttpClient httpClient,
            string email,
            string password) : base(config, httpClient)
        {
            _email = email;
            _password = password;
        }

        public ResourceOwnerPasswordCredentialAccessTokenProvider(
            OAuthClientConfig config,
            HttpClient httpClient,
            string email,
            string password,
            params string[] scopes) : base(config, httpClient)
        {
            _email = email;
            _password = password;
            _scopes = scopes;

            // A params call with no scopes passes an empty array. Null appears only when null is
            // passed explicitly, and either case falls back to the default scope.
            if (_scopes == null || !_scopes.Any())
            {
                _scopes = new List<string>() {
                    _tscDefaultScope
                };
            }

            // note: offline access is required to get a refresh token, which we generally expect to do.
            _scopes = _scopes.Concat(new List<string>() {
                _offlineAccessScope
            });
        }
        /// <summary>
        /// Password grant, used for the first token and whenever no refresh is possible.
        /// </summary>
        protected override async Task<ObsaDexAccessToken> GetObsaDexAccessTokenAsync()
        {
            var requestBody = new TokenRequest {
                ClientId = _clientId,
                GrantType = "password",
                Username = _email,
                Password = _password,
                ClientSecret = _clientSecret,
                Scopes = _scopes,
                Audience = _audience,
            };

            try
            {
                using (var accessTokenResponse = await HttpClient.ExecuteFormDataRequestAsync<TokenResponse>(_accessTokenUrl, requestBody.ToFormData(ScopesDelimiter), timeout: Timeout).ConfigureAwait(false))
                {
                    // The email goes only into the success-path check. The failure path below
                    // passes null, so its invalid_grant message names no account.
                    HandleErrorsFromResponse(accessTokenResponse.Response.Content.AsString(), _email);
                    return ObsaDexAccessTokenHelper.ConvertFromStsTokenResponseBody(accessTokenResponse.Body);
                }
            }
            catch (HttpOperationException e)
            {
                HandleErrorsFromResponse(e.Response.Content, null);
                throw new UnexpectedServerResponseException($"Unexpected response. Response Content: {e.Response.Content}", e);
            }
        }
    }

    public static class ScopeValidator
    {
        private static readonly List<string> _clientUnsafeNamespaces = new List<string>() {
            "trusted",
            "admin"
        };
        /// <summary>
        /// Blank input counts as safe. Otherwise each scope, split on commas and spaces, is split
        /// on dots. If any segment equals "trusted" or "admin" (ignoring case), the input is
        /// unsafe. So "read tsc.Admin" is unsafe and "administrator.read" is safe.
        /// </summary>
        public static bool IsClientSafeScope(string scopeInput)
        {
            if (string.IsNullOrWhiteSpace(scopeInput))
            {
                return true;
            }
            var scopesEnumerable = scopeInput.Split(',', ' ').Select(s => s.Trim());
            return !scopesEnumerable.Any(
                s => s
                    .Split('.')
                    .Any(ns => _clientUnsafeNamespaces.Contains(ns, StringComparer.OrdinalIgnoreCase))
            );
        }
    }

    /// <summary>
    /// Access token producer to use after receiving an authorization code in an OAuth authentication flow.
    /// Authorization Code OAuth flows are like:
    ///     1. User obtains a one-use authorization code to be supplied later
    ///     2. Later, user receives an access token in exchange for that one-time authorization code
    ///     3. Later still and repeatedly, user must present an access token to refresh this exchange
    ///     4. Finally, it's time for the client to do stuff.
    ///
    /// This class manages step 3 and step 4 until the access token expires, at which point a new access token should
    /// be obtained.
    /// </summary>
    public class SimpleAccessTokenProvider : AbstractTokenProvider
    {
        protected readonly Uri _redirectUrl;
        private string _authCode;

        [Obsolete("This is only used to support legacy ObsaDex STS.  When migrating to Auth0 you should be using OAuthClientConfig.")]
        public SimpleAccessTokenProvider(string authCode, AccessTokenRequestConfig config, HttpClient httpClient)
            : base(config, httpClient)
        {
            _authCode = authCode;
            // A null RedirectUri here makes the token request throw when it reads AbsoluteUri.
            _redirectUrl = config.RedirectUri;
        }

        /// <summary>
        /// Encapsulates a provider that's initialized with an authorization code.
        /// </summary>
        /// <param name="authCode">Authorization code from an OAuth flow.</param>
        /// <param name="config">OAuth client data (or proxy for).</param>
        /// <param name="redirectUri">The same redirect URI that was passed to the IdP when authorizing the request.</param>
        /// <param name="httpClient">The ambient HTTP client for this SDK.</param>
        public SimpleAccessTokenProvider(string authCode, OAuthClientConfig config, Uri redirectUri, HttpClient httpClient) : base(config, httpClient)
        {
            _authCode = authCode;
            _redirectUrl = redirectUri;
        }

        /// <summary>
        /// Actually hits the token URL to obtain a ObsaDex access token.
        /// </summary>
        /// <param name="authCode">Authorization codes are exchanged for access tokens, so the authorization code here is from the same flow.</param>
        /// <returns>A ObsaDex access token.</returns>
        protected async Task<ObsaDexAccessToken> GetObsaDexAccessTokenWithAuthCodeAsync(string authCode)
        {
            // No audience is sent. Scopes is whatever _scopes holds, because this class never
            // assigns it.
            var requestBody = new TokenRequest {
                Code = authCode,
                ClientId = _clientId,
                ClientSecret = _clientSecret,
                GrantType = "authorization_code",
                RedirectUrl = _redirectUrl.AbsoluteUri,
                Scopes = _scopes
            };

            try
            {
                using (var accessTokenResponse = await HttpClient.ExecuteFormDataRequestAsync<TokenResponse>(_accessTokenUrl, requestBody.ToFormData(ScopesDelimiter), timeout: Timeout).ConfigureAwait(false))
                {
                    HandleErrorsFromResponse(accessTokenResponse.Response.Content.AsString(), null);
                    return ObsaDexAccessTokenHelper.ConvertFromStsTokenResponseBody(accessTokenResponse.Body);
                }
            }
            catch (HttpOperationException e)
            {
                HandleErrorsFromResponse(e.Response.Content, null);
                throw new UnexpectedServerResponseException($"Unexpected response. Response Content: {e.Response.Content}", e);
            }
        }

        protected override async Task<ObsaDexAccessToken> GetObsaDexAccessTokenAsync()
        {
            // If the exchange throws, the assignment below is skipped, so the code is kept for
            // another attempt.
            var result = await GetObsaDexAccessTokenWithAuthCodeAsync(_authCode).ConfigureAwait(false);

            // An authorization code can be used only once. After this, new tokens come from the
            // refresh token in the base class, and a later call here sends a null code.
            _authCode = null;
            return result;
        }
    }

    /// <summary>
    /// Access token producer to use after receiving an authorization code in an OAuth 2.0 Proof Key for Code Exchange (PKCE) flow.
    /// PKCE OAuth flows are like:
    ///     1. User obtains a one-use authorization code to be supplied later
    ///     2. The client generates a code verifier and passes its challenge (a derivative of the verifier, usually SHA-256) when authorizing.
    ///     3. Later, user receives an access token in exchange for that one-time authorization code and her original code verifier
    ///     4. Finally, it's time for the client to do stuff.
    ///
    /// This class manages step 3 and step 4 until the access token expires, at which point a new access token should
    /// be obtained.
    /// </summary>
    public class SimplePkceAccessTokenProvider : AbstractTokenProvider
    {
        protected readonly Uri _redirectUrl;
        private string _authCode;
        private readonly string _codeVerifier;

        /// <summary>
        /// Scopes are joined with spaces for this flow.
        /// </summary>
        protected override string ScopesDelimiter {
            get => OAuthConstants.ScopesDelimiters.Space;
        }

        [Obsolete("This is only used to support legacy ObsaDex STS.  When migrating to Auth0 you should be using OAuthClientConfig.")]
        public SimplePkceAccessTokenProvider(string authCode, AccessTokenRequestConfig config, HttpClient httpClient, string codeVerifier=null)
            : base(config, httpClient)
        {
            _authCode = authCode;
            _redirectUrl = config.RedirectUri;
            _codeVerifier = codeVerifier;
        }

        /// <summary>
        /// Encapsulates a provider that's initialized with an authorization code.
        /// </summary>
        /// <param name="authCode">Authorization code from an OAuth flow.</param>
        /// <param name="config">OAuth client data (or proxy for).</param>
        /// <param name="redirectUri">The same redirect URI that was passed to the IdP when authorizing the request.</param>
        /// <param name="httpClient">The ambient HTTP client for this SDK.</param>
        /// <param name="codeVerifier">The same code verifier that generated the authCode (as in, this is PKCE).  When null, the client secret is sent instead.</param>
        public SimplePkceAccessTokenProvider(string authCode, OAuthClientConfig config, Uri redirectUri, HttpClient httpClient, string codeVerifier) : base(config, httpClient)
        {
            _authCode = authCode;
            _redirectUrl = redirectUri;
            _codeVerifier = codeVerifier;
        }

        /// <summary>
        /// Actually hits the token URL to obtain a ObsaDex access token.
        /// </summary>
        /// <param name="authCode">Authorization codes are exchanged for access tokens, so the authorization code here is from the same flow.</param>
        /// <returns>A ObsaDex access token.</returns>
        protected async Task<ObsaDexAccessToken> GetObsaDexAccessTokenWithAuthCodeAsync(string authCode)
        {
            var requestBody = new TokenRequest {
                ClientId = _clientId,
                GrantType = "authorization_code",
                Scopes = _scopes,
                RedirectUrl = _redirectUrl.AbsoluteUri,
                Code = authCode,
                Audience = _audience,
            };

            // Either the verifier or the client secret is sent, never both.
            if (_codeVerifier != null)
            {
                requestBody.CodeVerifier = _codeVerifier;
            }
            else
            {
                requestBody.ClientSecret = _clientSecret;
            }

            try
            {
                using (var accessTokenResponse = await HttpClient.ExecuteFormDataRequestAsync<TokenResponse>(_accessTokenUrl, requestBody.ToFormData(ScopesDelimiter), timeout: Timeout).ConfigureAwait(false))
                {
                    HandleErrorsFromResponse(accessTokenResponse.Response.Content.AsString(), null);
                    return ObsaDexAccessTokenHelper.ConvertFromStsTokenResponseBody(accessTokenResponse.Body);
                }
            }
            catch (HttpOperationException e)
            {
                HandleErrorsFromResponse(e.Response.Content, null);
                throw new UnexpectedServerResponseException($"Unexpected response. Response Content: {e.Response.Content}", e);
            }
        }

        protected override async Task<ObsaDexAccessToken> GetObsaDexAccessTokenAsync()
        {
            var result = await GetObsaDexAccessTokenWithAuthCodeAsync(_authCode).ConfigureAwait(false);

            // A failed exchange skips this, so the same code is sent on the next attempt.
            _authCode = null;
            return result;
        }
    }

    /// <summary>
    /// ObsaDex access token with all the ObsaDex claims parsed
    /// </summary>
    public class ObsaDexAccessToken : ObsaDexPublicClientSafeAccessToken
    {
        public ObsaDexAccessToken() { }

        /// <summary>
        /// The client-safe copy never carries this, because it is declared only on this subclass.
        /// </summary>
        public string RefreshToken { get; set; }

        public ObsaDexPublicClientSafeAccessToken ToPublicClientSafeAccessToken()
        {
            // Refuses to build the copy when the scope contains a trusted or admin segment.
            if (!ScopeValidator.IsClientSafeScope(Scope))
            {
                throw new InvalidScopeException($"Attempted to make client-safe access token with non-client-safe scope {Scope}");
            }

            return new ObsaDexPublicClientSafeAccessToken {
                AccessToken = AccessToken,
                CreationTime = CreationTime,
                DisplayName = DisplayName,
                EmailAddress = EmailAddress,
                ExpiresIn = ExpiresIn,
                IsActivated = IsActivated,
                Scope = Scope,
                ObsadexId = ObsadexId,
                TokenType = TokenType,
                ClientId = ClientId,
                ClientGroupId = ClientGroupId
            };
        }
    }
}
