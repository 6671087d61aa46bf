/*
 * Exception for an unexpected server reply that also carries that reply's HTTP status code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Net;
using System.Runtime.Serialization;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    [Serializable]
    public class UnexpectedServerResponseException : Exception
    {
        public UnexpectedServerResponseException() { }
        public UnexpectedServerResponseException(string message) : base(message) { }
        public UnexpectedServerResponseException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Lets the runtime rebuild the exception when it is deserialized.
        /// </summary>
        protected UnexpectedServerResponseException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Json.NET writes the status by name, for example "NotFound" instead of 404.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public HttpStatusCode StatusCode { get; set; }
    }
}
