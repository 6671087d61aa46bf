/*
 * A grant-specific subtype of AccessTokenRequestFailedException whose four constructors only
 * forward to the base, including the protected one that restores the exception from
 * SerializationInfo during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    [Serializable]
    public class InvalidGrantException : AccessTokenRequestFailedException
    {
        public InvalidGrantException()
        {
        }

        public InvalidGrantException(string message)
            : base(message)
        {
        }

        public InvalidGrantException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected InvalidGrantException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
