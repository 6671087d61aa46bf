using System.Runtime.Serialization;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    /// Only DataMember properties are mapped, each to its snake_case JSON name.
    /// ObsaDexAccessTokenHelper reads the legacy fields below only as fallbacks, and never reads
    /// Email.
    /// </summary>
    [DataContract]
    public class TokenResponse
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// The scope arrives space-separated, and ObsaDexAccessTokenHelper turns it into a
        /// comma-separated string.
        /// </summary>
        [DataMember(Name = "scope")]
        public string Scope { get; set; }

        /// <summary>
        /// When expires_in is missing this stays 0, so a converted token counts as already expired.
        /// </summary>
        [DataMember(Name = "expires_in")]
        public int ExpiresIn { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        #region legacy ObsaDex STS properties

        /// <summary>
        /// This property is only available in legacy ObsaDex STS tokens
        /// </summary>
        [DataMember(Name = "obsadex_id")]
        [System.Obsolete("This property is only available in legacy ObsaDex STS tokens")]
        public string ObsaDexId { get; set; }

        /// <summary>
        /// This property is only available in legacy ObsaDex STS tokens
        /// </summary>
        [DataMember(Name = "email_address")]
        [System.Obsolete("This property is only available in legacy ObsaDex STS tokens")]
        public string EmailAddress { get; set; }

        /// <summary>
        /// This property is only available in legacy ObsaDex STS tokens
        /// </summary>
        [DataMember(Name = "email")]
        [System.Obsolete("This property is only available in legacy ObsaDex STS tokens")]
        public string Email { get; set; }

        /// <summary>
        /// This property is only available in legacy ObsaDex STS tokens
        /// </summary>
        [DataMember(Name = "is_activated")]
        [System.Obsolete("This property is only available in legacy ObsaDex STS tokens")]
        public string IsActivated { get; set; }

        /// <summary>
        /// This property is only available in legacy ObsaDex STS tokens
        /// </summary>
        [DataMember(Name = "display_name")]
        [System.Obsolete("This property is only available in legacy ObsaDex STS tokens")]
        public string DisplayName { get; set; }

        #endregion
    }
}
