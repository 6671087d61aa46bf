using System;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    /// Client configuration for the legacy ObsaDex STS.
    /// </summary>
    public class AccessTokenRequestConfig
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public Uri AccessTokenUrl { get; set; }
        /// <summary>
        /// Read only by the legacy constructors of the authorization-code providers.
        /// </summary>
        public Uri RedirectUri { get; set; }
    }
}
