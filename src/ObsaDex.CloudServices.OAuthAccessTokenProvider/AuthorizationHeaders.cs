using System.Net.Http;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    /// The headers that authorize a request to ObsaDex APIs.
    /// </summary>
    public class AuthorizationHeaders
    {
        private readonly string _accessToken;

        public AuthorizationHeaders(string accessToken)
        {
            _accessToken = accessToken;
        }

        /// <summary>
        /// Sets the Authorization: Bearer header of the request.
        /// </summary>
        public void PopulateRequestHeaders(HttpRequestMessage request)
        {
            request.Headers.Remove(OAuthConstants.HeaderNames.Authorization);
            request.Headers.TryAddWithoutValidation(OAuthConstants.HeaderNames.Authorization, $"{OAuthConstants.HeaderNames.Bearer} {_accessToken}");
        }
    }
}
