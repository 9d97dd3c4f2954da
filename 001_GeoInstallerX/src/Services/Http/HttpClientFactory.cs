using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System;


namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// Handler state is static, so every instance shares one handler. The first CreateClient fixes
    /// its lifetime, and later instances' lifetimes are ignored.
    /// </summary>
    internal class HttpClientFactory : IDisposable
    {
        private const int DEFAULT_SOCKET_LIFETIME_SECONDS = 300;

        /// <summary>
        /// The singleton uses a one-hour lifetime (3600 s), not the 300 s default.
        /// </summary>
        private static readonly Lazy<HttpClientFactory> _httpClientFactory = new Lazy<HttpClientFactory>(
            ()=> new HttpClientFactory(1 * 60 * 60));
        private TimeSpan _pooledConnectionLifetime;

        private static object _locker = new object();
        private static HttpMessageHandler _handler = null;

        public static HttpClientFactory Instance => _httpClientFactory.Value;

        public HttpClientFactory()
            : this(DEFAULT_SOCKET_LIFETIME_SECONDS)
        { }

        public HttpClientFactory(int pooledConnectionLifetimeSeconds)
        {
            // The lifetime must be at least 1 second.
            if (pooledConnectionLifetimeSeconds < 1)
                throw new ArgumentOutOfRangeException(nameof(pooledConnectionLifetimeSeconds), "You must provide a lifetime of at least 1 second for the handler");

            _pooledConnectionLifetime = TimeSpan.FromSeconds(pooledConnectionLifetimeSeconds);
        }

        /// <summary>
        /// Creates a new HttpClient using the shared handler held by this class.
        /// This is the recommended mode of operation for short-lived HttpClients. 
        /// Not using a factory forceds you to choose between creating a new socket for every request (bad), or 
        /// holding onto a single HttpClient for too long (also bad--you won’t get DNS updates.)
        /// </summary>
        public HttpClient CreateClient()
        {
            lock (_locker)
            {
                if (_handler == null)
                {
                    _handler = new SocketsHttpHandler
                    {
                        PooledConnectionLifetime = _pooledConnectionLifetime
                    };
                }
            }
            // disposeHandler is false, so disposing a client leaves the shared handler usable.
            return new HttpClient(_handler, false);
        }

        #region Disposing logic

        /// <summary>
        /// Disposing any instance disposes the shared handler for all of them. The next
        /// CreateClient builds a new one.
        /// </summary>
        public void Dispose()
        {
            lock (_locker)
            {
                if (_handler != null)
                {
                    _handler.Dispose();
                    _handler = null;
                }
            }
        }

        #endregion
    }
}
