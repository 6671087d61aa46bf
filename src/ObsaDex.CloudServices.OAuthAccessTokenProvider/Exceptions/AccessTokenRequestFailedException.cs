/*
 * Base exception for failed access token requests; the tests assert InvalidGrantException derives
 * from it, so catching this type also catches that one.
 */
using System;
using System.Runtime.Serialization;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    [Serializable]
    public class AccessTokenRequestFailedException : Exception
    {
        public AccessTokenRequestFailedException()
        {
        }

        public AccessTokenRequestFailedException(string message)
            : base(message)
        {
        }

        public AccessTokenRequestFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor for ISerializable.
        /// </summary>
        protected AccessTokenRequestFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
