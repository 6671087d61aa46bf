/*
 * Holds the fields of an OAuth token request and turns them into form key/value pairs for an HTTP
 * token call, sending only the fields that are set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    internal class TokenRequest
    {
        public string RefreshToken { get; set; }
        public string Code { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string GrantType { get; set; }
        /// <summary>
        /// These are joined into a single scope value; a null or empty collection means no scope
        /// pair is sent.
        /// </summary>
        public IEnumerable<string> Scopes { get; set; }
        public string ObsaDexId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SigninToken { get; set; }
        public string RedirectUrl { get; set; }
        public string CodeVerifier { get; set; }
        public string Audience { get; set; }

        /// <summary>
        /// Runs lazily as an iterator, so the properties are read when the result is enumerated,
        /// not when this is called. Pairs come out in a fixed order, and any string that is null,
        /// empty or whitespace is left out, so a request with only RefreshToken, ClientId and
        /// GrantType set yields three pairs.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ToFormData(string scopesDelimiter = null)
        {
            if (!string.IsNullOrWhiteSpace(RefreshToken))
            {
                yield return new KeyValuePair<string, string>("refresh_token", RefreshToken);
            }

            if (!string.IsNullOrWhiteSpace(Code))
            {
                yield return new KeyValuePair<string, string>("code", Code);
            }

            if (!string.IsNullOrWhiteSpace(ClientId))
            {
                yield return new KeyValuePair<string, string>("client_id", ClientId);
            }

            if (!string.IsNullOrWhiteSpace(ClientSecret))
            {
                yield return new KeyValuePair<string, string>("client_secret", ClientSecret);
            }

            if (!string.IsNullOrWhiteSpace(GrantType))
            {
                yield return new KeyValuePair<string, string>("grant_type", GrantType);
            }

            // The delimiter defaults to a comma: scopes ["read", "write"] give "read,write", or
            // "read write" when ScopesDelimiters.Space is passed.
            if (Scopes != null && Scopes.Any())
            {
                yield return new KeyValuePair<string, string>("scope", string.Join(scopesDelimiter ?? ScopesDelimiters.Comma, Scopes));
            }

            if (!string.IsNullOrWhiteSpace(ObsaDexId))
            {
                yield return new KeyValuePair<string, string>("obsadex_id", ObsaDexId);
            }

            if (!string.IsNullOrWhiteSpace(Username))
            {
                yield return new KeyValuePair<string, string>("username", Username);
            }

            if (!string.IsNullOrWhiteSpace(Password))
            {
                yield return new KeyValuePair<string, string>("password", Password);
            }

            if (!string.IsNullOrWhiteSpace(SigninToken))
            {
                yield return new KeyValuePair<string, string>("signin_token", SigninToken);
            }

            if (!string.IsNullOrWhiteSpace(RedirectUrl))
            {
                // The property is named RedirectUrl but is sent under the OAuth key redirect_uri.
                yield return new KeyValuePair<string, string>("redirect_uri", RedirectUrl);
            }

            if (!string.IsNullOrWhiteSpace(CodeVerifier))
            {
                yield return new KeyValuePair<string, string>("code_verifier", CodeVerifier);
            }

            if (!string.IsNullOrWhiteSpace(Audience))
            {
                yield return new KeyValuePair<string, string>("audience", Audience);
            }
        }
    }
}
