using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    /// <summary>
    /// Wraps another <see cref="IOauth2AccessTokenProvider" /> to ensure thread safety.
    /// </summary>
    public class ThreadSafeAccessTokenProvider : IOauth2AccessTokenProvider, IDisposable
    {
        private readonly IOauth2AccessTokenProvider _wrappedProvider;
        /// <summary>
        /// Count 1 and max 1 let only one fetch reach the wrapped provider at a time, while other
        /// callers wait asynchronously.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private bool _isDisposed;

        /// <summary>
        /// Creates a new instance of the <see cref="ThreadSafeAccessTokenProvider" />.
        /// </summary>
        /// <param name="wrappedProvider">The access token provider to make thread safe</param>
        public ThreadSafeAccessTokenProvider(IOauth2AccessTokenProvider wrappedProvider)
        {
            _wrappedProvider = wrappedProvider;
        }

        /// <summary>
        /// The client ID being used to fetch access tokens from ObsaDex's identity provider
        /// </summary>
        public string ClientId => _wrappedProvider.ClientId;

        /// <summary>
        /// Allows the HTTP timeout for network requests to be configured.
        /// </summary>
        public TimeSpan Timeout
        {
            // Timeout and ClientId pass straight through without taking the semaphore.
            get => _wrappedProvider.Timeout;
            set => _wrappedProvider.Timeout = value;
        }

        /// <inheritdoc />
        public async Task<AuthorizationHeaders> GetAuthorizationHeadersAsync()
        {
            // The wait sits outside the try, so a failed wait never reaches Release and cannot
            // over-release the count.
            await _semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                return await _wrappedProvider.GetAuthorizationHeadersAsync().ConfigureAwait(false);
            }
            finally
            {
                // Release runs even when the wrapped call throws, so later callers are not blocked
                // forever.
                _semaphore.Release();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Part of the dispose pattern.
        /// </summary>
        /// <param name="disposing">Whether or not the instance is disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeat Dispose calls do nothing. Only the semaphore is disposed, and the wrapped
            // provider stays with the caller.
            if (_isDisposed) return;

            if (disposing)
            {
                _semaphore.Dispose();
            }

            _isDisposed = true;
        }
    }
}
