/*
 * Small replacement for the outside package SignalR.Client, which cannot be had: the settings and
 * callbacks of one SignalRClient connection.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace SignalR.Client
{
    /// <summary>
    ///     SignalR connection settings and callbacks
    /// </summary>
    public class SignalRConnectParams
    {
        /// <summary>
        ///     Create connection settings
        /// </summary>
        /// <param name="uri">Hub address</param>
        /// <param name="clientId">Client id sent with the connection</param>
        /// <param name="connectionRetryInterval">Wait between connection tries</param>
        /// <param name="useJsonFormatter">Use JSON instead of MessagePack</param>
        /// <param name="maxRetryCount">Connection tries before giving up</param>
        /// <param name="afterSuccessConnectHandler">Called after each successful connect</param>
        /// <param name="onUnauthorizedHandler">Called when the server answers 401</param>
        /// <param name="onErrorHandler">Called when connecting fails</param>
        /// <param name="onDisconnectEventHandler">Raised when the connection closes with an error</param>
        /// <param name="httpMessageHandlerFactory">Wraps the HTTP message handler, or null</param>
        public SignalRConnectParams(string uri, string clientId, TimeSpan connectionRetryInterval, bool useJsonFormatter,
            int maxRetryCount, Action<SignalRClient> afterSuccessConnectHandler, Func<SignalRClient, Task> onUnauthorizedHandler,
            Func<Exception, Task> onErrorHandler, EventHandler<Exception> onDisconnectEventHandler,
            Func<HttpMessageHandler, HttpMessageHandler> httpMessageHandlerFactory)
        {
            Uri = uri;
            ClientId = clientId;
            ConnectionRetryIntervalSecond = connectionRetryInterval.TotalSeconds;
            UseJsonFormatter = useJsonFormatter;
            MaxRetryCount = maxRetryCount;
            AfterSuccessConnectHandler = afterSuccessConnectHandler;
            OnUnauthorizedHandler = onUnauthorizedHandler;
            OnErrorHandler = onErrorHandler;
            OnDisconnectEventHandler = onDisconnectEventHandler;
            HttpMessageHandlerFactory = httpMessageHandlerFactory;
        }

        /// <summary>Hub address</summary>
        public string Uri { get; }

        /// <summary>Client id sent with the connection</summary>
        public string ClientId { get; }

        /// <summary>Wait between connection tries, in seconds</summary>
        public double ConnectionRetryIntervalSecond { get; }

        /// <summary>Use JSON instead of MessagePack</summary>
        public bool UseJsonFormatter { get; }

        /// <summary>Connection tries before giving up</summary>
        public int MaxRetryCount { get; }

        /// <summary>Called after each successful connect</summary>
        public Action<SignalRClient> AfterSuccessConnectHandler { get; }

        /// <summary>Called when the server answers 401</summary>
        public Func<SignalRClient, Task> OnUnauthorizedHandler { get; }

        /// <summary>Called when connecting fails</summary>
        public Func<Exception, Task> OnErrorHandler { get; }

        /// <summary>Raised when the connection closes with an error</summary>
        public EventHandler<Exception> OnDisconnectEventHandler { get; }

        /// <summary>Wraps the HTTP message handler, or null</summary>
        public Func<HttpMessageHandler, HttpMessageHandler> HttpMessageHandlerFactory { get; }
    }
}
