/*
 * Thrown by ToPublicClientSafeAccessToken when a token's scope fails ScopeValidator; its four
 * constructors just forward to AccessTokenRequestFailedException, the protected one serving
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    [Serializable]
    public class InvalidScopeException : AccessTokenRequestFailedException
    {
        public InvalidScopeException()
        {
        }

        public InvalidScopeException(string message)
            : base(message)
        {
        }

        public InvalidScopeException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected InvalidScopeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
