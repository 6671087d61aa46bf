/*
 * Sends HTTP requests through an HttpClient and wraps the outcome in an HttpOperationResponse<T>.
 * Each call builds the request in a fixed order: caller headers, then headers from an optional
 * IOauth2AccessTokenProvider, then the body, then the send with an optional timeout. JSON bodies
 * go through ExecuteRequestAsync<T>, while url-encoded and multipart bodies are built first and
 * handed to InternalFormRequestAsync, which repeats the same send-and-parse logic. A success
 * status deserializes the body as JSON into T, and a failure status becomes an
 * HttpOperationException that an optional translator may replace or suppress. The static
 * SerializationSettings shape every JSON request body.
 */
using Microsoft.Rest;
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Fixes T to string, so a success body that is not valid JSON comes back as raw text
        /// instead of raising a SerializationException.
        /// </summary>
        public static async Task<HttpOperationResponse<string>> ExecuteRequestAsync(this HttpClient client, Uri requestUri, HttpMethod method, object serializableBody = null, IOauth2AccessTokenProvider accessTokenProvider = null, IList<(string, string)> additionalHeaders = null, TimeSpan? timeout = null, Func<HttpOperationException, Exception> exceptionTranslator = null)
        {
            return await ExecuteRequestAsync<string>(client, requestUri, method, serializableBody, accessTokenProvider, additionalHeaders, timeout, exceptionTranslator).ConfigureAwait(false);
        }

        public static async Task<HttpOperationResponse<T>> ExecuteRequestAsync<T>(this HttpClient client, Uri requestUri, HttpMethod method, object serializableBody = null, IOauth2AccessTokenProvider accessTokenProvider = null, IList<(string, string)> additionalHeaders = null, TimeSpan? timeout = null, Func<HttpOperationException, Exception> exceptionTranslator = null)
        {
            // Declared outside the try so the outer catch can dispose whichever of the two was
            // created before a failure.
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;
            try
            {
                request = new HttpRequestMessage(method, requestUri).AddAdditionalRequestHeaders(additionalHeaders);

                // Runs after the caller's headers are set; with no provider it adds nothing.
                await AddAuthHeadersAsync(request, accessTokenProvider).ConfigureAwait(false);

                // Keeps the serialized JSON text, or null when there is no body, solely for the
                // request wrapper of a failure exception.
                var requestContent = AddRequestBody(serializableBody, request);

                // Without a timeout this token never fires and the wait is left to
                // HttpClient.Timeout; with, say, 30 seconds it cancels SendAsync after 30 seconds,
                // and the outer catch disposes and rethrows.
                var timeoutCancellationToken = new CancellationTokenSource();
                if (timeout != null)
                {
                    timeoutCancellationToken.CancelAfter(timeout.Value);
                }

                response = await client.SendAsync(request, timeoutCancellationToken.Token).ConfigureAwait(false);
                // On success this object is returned holding the live request and response, so
                // disposing them falls to the caller, as the token providers do with using.
                var result = new HttpOperationResponse<T> { Request = request, Response = response };

                // Read once before the status check so the success parser and the failure wrapper
                // see the same text; missing content becomes an empty string.
                string responseBody = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        result.Body = SafeJsonConvert.DeserializeObject<T>(responseBody);
                        return result;
                    }
                    catch (JsonException ex)
                    {
                        // Fallback for string results: a body such as OK is not JSON, so it is
                        // returned verbatim instead of failing.
                        if (typeof(T) == typeof(string))
                        {
                            result.Body = (T)(object)responseBody;
                            return result;
                        }

                        // Any other T gets a SerializationException carrying the raw body; both
                        // messages are disposed before the throw.
                        request.Dispose();
                        response.Dispose();
                        throw new SerializationException("Unable to deserialize the response.", responseBody, ex);
                    }
                }

                try
                {
                    // A failure status, for example 404, yields the message Operation returned a
                    // failure status code 'NotFound', with wrappers holding the request text and
                    // response body for diagnostics.
                    var translatedException =
                        InternalTranslateException(
                            exceptionTranslator,
                            new HttpOperationException(
                                string.Format("Operation returned a failure status code '{0}'", response.StatusCode)) {
                                Request = new HttpRequestMessageWrapper(request, requestContent),
                                Response = new HttpResponseMessageWrapper(response, responseBody)
                            });

                    // A translator that returns null suppresses the error; the caller then gets
                    // result with Body left at its default and its request and response already
                    // disposed by the finally.
                    if (translatedException != null)
                    {
                        throw translatedException;
                    }

                    return result;
                }
                finally
                {
                    // Runs on both the throw path and the suppressed path.
                    request.Dispose();
                    response.Dispose();
                }
            }
            catch (Exception)
            {
                // Null-conditional because the failure may come before either message exists; the
                // bare throw keeps the original stack.
                request?.Dispose();
                response?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// String form of the url-encoded overload, with the same raw-text fallback for non-JSON
        /// success bodies.
        /// </summary>
        public static async Task<HttpOperationResponse<string>> ExecuteFormDataRequestAsync(this HttpClient client, Uri requestUri, IEnumerable<KeyValuePair<string, string>> formData, IOauth2AccessTokenProvider accessTokenProvider = null, IList<(string, string)> additionalHeaders = null, TimeSpan? timeout = null, Func<HttpOperationException, Exception> exceptionTranslator = null)
        {
            return await ExecuteFormDataRequestAsync<string>(client, requestUri, formData, accessTokenProvider, additionalHeaders, timeout, exceptionTranslator)
                       .ConfigureAwait(false);
        }

        public static async Task<HttpOperationResponse<T>> ExecuteFormDataRequestAsync<T>(this HttpClient client, Uri requestUri, IEnumerable<KeyValuePair<string, string>> formData, IOauth2AccessTokenProvider accessTokenProvider = null, IList<(string, string)> additionalHeaders = null, TimeSpan? timeout = null, Func<HttpOperationException, Exception> exceptionTranslator = null)
        {
            // Every form request is sent as POST, with the pairs url-encoded in enumeration order.
            var formContent = new FormUrlEncodedContent(formData);

            return await InternalFormRequestAsync<T>(
                       client,
                       requestUri,
                       HttpMethod.Post,
                       formContent,
                       accessTokenProvider,
                       additionalHeaders,
                       timeout,
                       exceptionTranslator)
                       .ConfigureAwait(false);
        }

        public static async Task<HttpOperationResponse<string>> ExecuteFileUploadRequestAsync(
            this HttpClient client,
            Uri requestUri,
            HttpMethod method,
            IEnumerable<(string key, string filename, object content)> formData,
            IOauth2AccessTokenProvider accessTokenProvider = null,
            IList<(string, string)> additionalHeaders = null,
            TimeSpan? timeout = null,
            Func<HttpOperationException, Exception> exceptionTranslator = null)
        {
            return await ExecuteFileUploadRequestAsync<string>(
                       client,
                       requestUri,
                       method,
                       formData,
                       accessTokenProvider,
                       additionalHeaders,
                       timeout,
                       exceptionTranslator).ConfigureAwait(false);
        }

        public static async Task<HttpOperationResponse<T>> ExecuteFileUploadRequestAsync<T>(
            this HttpClient client,
            Uri requestUri,
            HttpMethod method,
            IEnumerable<(string key, string filename, object content)> formData,
            IOauth2AccessTokenProvider accessTokenProvider = null,
            IList<(string, string)> additionalHeaders = null,
            TimeSpan? timeout = null,
            Func<HttpOperationException, Exception> exceptionTranslator = null)
        {
            var fileUploadContent = new MultipartFormDataContent();
            // Each tuple becomes one part: a byte[] becomes a file part named with key and
            // filename, and anything else becomes a text part from ToString, with the filename
            // dropped and null turned into an empty string. For example, ("doc", "a.pdf", bytes)
            // is a file part and ("count", null, 5) is a text part holding 5.
            foreach (var data in formData)
            {
                if (data.content is byte[] rawData)
                {
                    fileUploadContent.Add(new ByteArrayContent(rawData), data.key, data.filename);
                }
                else
                {
                    fileUploadContent.Add(new StringContent((data.content?.ToString()) ?? string.Empty), data.key);
                }
            }

            return await InternalFormRequestAsync<T>(
                       client,
                       requestUri,
                       method,
                       fileUploadContent,
                       accessTokenProvider,
                       additionalHeaders,
                       timeout,
                       exceptionTranslator)
                       .ConfigureAwait(false);
        }

        /// <summary>
        /// Same pipeline as ExecuteRequestAsync&lt;T&gt;, except that the body is a prebuilt
        /// HttpContent, so no JSON serialization or content type is applied here.
        /// </summary>
        private static async Task<HttpOperationResponse<T>> InternalFormRequestAsync<T>(
            HttpClient client,
            Uri requestUri,
            HttpMethod method,
            HttpContent formBody,
            IOauth2AccessTokenProvider accessTokenProvider,
            IList<(string, string)> additionalHeaders,
            TimeSpan? timeout,
            Func<HttpOperationException, Exception> exceptionTranslator)
        {
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;
            try
            {
                request = new HttpRequestMessage(method, requestUri).AddAdditionalRequestHeaders(additionalHeaders);

                await AddAuthHeadersAsync(request, accessTokenProvider).ConfigureAwait(false);

                request.Content = formBody;
                // Read back as text only to fill the request wrapper if the status turns out to be
                // a failure.
                var requestContent = await formBody.ReadAsStringAsync().ConfigureAwait(false);

                var timeoutCancellationToken = new CancellationTokenSource();
                if (timeout != null)
                {
                    timeoutCancellationToken.CancelAfter(timeout.Value);
                }

                response = await client.SendAsync(request, timeoutCancellationToken.Token).ConfigureAwait(false);
                var result = new HttpOperationResponse<T> { Request = request, Response = response };

                string responseBody = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;

                // From here the success, fallback, translation and disposal rules match
                // ExecuteRequestAsync<T> step for step.
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        result.Body = SafeJsonConvert.DeserializeObject<T>(responseBody);
                        return result;
                    }
                    catch (JsonException ex)
                    {
                        if (typeof(T) == typeof(string))
                        {
                            result.Body = (T)(object)responseBody;
                            return result;
                        }

                        request.Dispose();
                        response.Dispose();
                        throw new SerializationException("Unable to deserialize the response.", responseBody, ex);
                    }
                }

                try
                {
                    var translatedException =
                        InternalTranslateException(
                            exceptionTranslator,
                            new HttpOperationException(
                                string.Format("Operation returned a failure status code '{0}'", response.StatusCode)) {
                                Request = new HttpRequestMessageWrapper(request, requestContent),
                                Response = new HttpResponseMessageWrapper(response, responseBody)
                            });

                    if (translatedException != null)
                    {
                        throw translatedException;
                    }

                    return result;
                }
                finally
                {
                    request.Dispose();
                    response.Dispose();
                }
            }
            catch (Exception)
            {
                request?.Dispose();
                response?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A null list returns the request untouched. An existing header with the same name is
        /// removed first, so the list's value replaces rather than joins it; for a list with
        /// (X-Trace, 1) then (X-Trace, 2), only 2 is sent. Values are added without validation, and
        /// the same request is returned for chaining.
        /// </summary>
        public static HttpRequestMessage AddAdditionalRequestHeaders(this HttpRequestMessage request, IList<(string, string)> additionalHeaders)
        {
            if (additionalHeaders == null)
            {
                return request;
            }

            foreach ((string key, string value) in additionalHeaders)
            {
                if (request.Headers.Contains(key))
                {
                    request.Headers.Remove(key);
                }

                request.Headers.TryAddWithoutValidation(key, value);
            }

            return request;
        }

        /// <summary>
        /// Shared, mutable and public, so any change alters every later JSON body. Output is
        /// indented and null members are omitted, so { Name = x, Note = null } serializes with Name
        /// only.
        /// </summary>
        public static JsonSerializerSettings SerializationSettings = new JsonSerializerSettings {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
        };

        private static async Task AddAuthHeadersAsync(HttpRequestMessage request, IOauth2AccessTokenProvider accessTokenProvider)
        {
            if (accessTokenProvider != null)
            {
                // The provider supplies the header object, which then writes itself into the
                // request.
                var authHeader = await accessTokenProvider.GetAuthorizationHeadersAsync().ConfigureAwait(false);
                authHeader.PopulateRequestHeaders(request);
            }
        }

        /// <summary>
        /// Returns the JSON text or null; a null body leaves the request without content, and a
        /// non-null one is sent as UTF-8 with content type application/json; charset=utf-8.
        /// </summary>
        private static string AddRequestBody(object serializableBody, HttpRequestMessage request)
        {
            string requestContent = null;
            if (serializableBody != null)
            {
                requestContent = SafeJsonConvert.SerializeObject(serializableBody, SerializationSettings);
                request.Content = new StringContent(requestContent, System.Text.Encoding.UTF8);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");
            }

            return requestContent;
        }

        private static Exception InternalTranslateException(Func<HttpOperationException, Exception> exceptionTranslator, HttpOperationException ex)
        {
            // Without a translator the original exception is thrown; with one, its result is used
            // as is, including null, which callers treat as no error.
            if (exceptionTranslator != null)
            {
                return exceptionTranslator(ex);
            }

            return ex;
        }
    }
}
