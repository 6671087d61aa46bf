namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    /// This is a way to tag the type and usage of the delimiter. This way, if the delimiter is changed, there is only one place that needs to be changed.
    ///
    /// When you consume these delimiters,
    ///     You can reference them like this: ScopesDelimiters.Comma
    /// </summary>
    public class ScopesDelimiters
    {
        /// <summary>
        /// Comma is the default scope separator in TokenRequest.ToFormData when no delimiter is
        /// passed.
        /// </summary>
        public static string Comma => ",";
        /// <summary>
        /// Pass Space for servers that expect space-separated scopes.
        /// </summary>
        public static string Space => " ";
    }
}
