/*
 * A named failure under AccessTokenRequestFailedException with the usual four constructors; each
 * only forwards its arguments to the base, and the protected one rebuilds the exception from
 * SerializationInfo when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    [Serializable]
    public class InvalidClientException : AccessTokenRequestFailedException
    {
        public InvalidClientException()
        {
        }

        public InvalidClientException(string message)
            : base(message)
        {
        }

        public InvalidClientException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected InvalidClientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
