using System;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    ///     Adaptation of the ObsaDexAccessToken which does not contain a refresh token.
    ///     This is ideal for clients which are public clients and allow access tokens to be shared.
    /// </summary>
    public class ObsaDexPublicClientSafeAccessToken
    {
        /// <summary>
        ///     The date and time the token was created.
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        ///     The scopes the token allows access to.
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        ///     Determines if a token is expired.
        /// </summary>
        public bool IsExpired()
        {
            // A zero look-ahead still counts the exact expiry instant as expired, because the
            // comparison is >=.
            return WillBeExpiredIn(TimeSpan.Zero);
        }

        /// <summary>
        ///     Determines if a token will be expired at some point in the future.
        /// </summary>
        public bool WillBeExpiredIn(TimeSpan timeSpanInFutureToCheck)
        {
            // Expiry is CreationTime plus ExpiresIn seconds, both on local time. Example: created
            // 10:00:00 with ExpiresIn 3600 expires at 11:00:00, and WillBeExpiredIn(5 minutes) is
            // true from 10:55:00. An ExpiresIn of 0 is expired at once.
            return DateTime.Now.Add(timeSpanInFutureToCheck) >= CreationTime.AddSeconds(ExpiresIn);
        }

        /// <summary>
        ///     The token used to access ObsaDex APIs.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        ///     The token type.
        ///     This is always Bearer.
        /// </summary>
        public string TokenType { get; set; }

        /// <summary>
        ///     The number of seconds until the token expires.
        /// </summary>
        public int ExpiresIn { get; set; }

        /// <summary>
        ///     The customer's ObsaDex Id.
        /// </summary>
        public string ObsadexId { get; set; }

        /// <summary>
        ///     The customer's email address.
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        ///     The customer's display name.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        ///     Returns True or False as a string indicating if a customer has activated their account.
        /// </summary>
        public string IsActivated { get; set; }

        /// <summary>
        ///     A unique id identifying the client that generated the token.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        ///     A unique id identifying the client group (multiple clients demonstrating the same functionality
        ///     on different platforms) that the client is a part of.
        /// </summary>
        public string ClientGroupId { get; set; }
    }
}
