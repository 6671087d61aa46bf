using System;
using System.Threading.Tasks;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    /// NotSet comes first, so a default-initialised AccessTokenError (value 0) reads as NotSet, not
    /// as a real error.
    /// </summary>
    public enum AccessTokenError
    {
        NotSet,
        InvalidRequest,
        InvalidClient,
        InvalidGrant
    }
    
    /// <summary>
    /// NotSet is value 0 here as well, so an unset detail never looks like a specific failure.
    /// </summary>
    public enum AccessTokenErrorDetail
    {
        NotSet,
        InvalidCredentials,
        InvalidScope,
        GoogleApiFailure,
        UserAlreadyExists,
        InternalError,
        UserUsesGoogleCredentials,
        UserUsesTwitterCredentials
    }
    /// <summary>
    /// Interface for use to obtain an access token from ObsaDex's identity provider
    /// </summary>
    public interface IOauth2AccessTokenProvider
    {
        /// <summary>
        /// The client ID being used to fetch access tokens from ObsaDex's identity provider
        /// </summary>
        string ClientId { get; }

        /// <summary>
        /// Allows the HTTP timeout for network requests to be configured.
        /// </summary>
        TimeSpan Timeout { get; set; }

        /// <summary>
        /// Gets the authorization headers required to make a request to ObsaDex APIs.
        /// </summary>
        Task<AuthorizationHeaders> GetAuthorizationHeadersAsync();
    }
}
