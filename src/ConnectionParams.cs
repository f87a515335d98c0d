/*
 * Immutable connection settings, checked once in the constructor: the service address must be
 * non-empty, and the retry values fall back to defaults when omitted. NotificationsClient reads
 * ServiceUri, ConnectionRetryInterval and MaxRetryConnectCount when it builds its SignalR
 * connection parameters.
 */
using System;

namespace AI.Enterprise.Notifications.Client
{
    /// <summary>
    ///     Notifications client connection settings
    /// </summary>
    public sealed class ConnectionParams
    {
        /// <summary>
        ///     Retry connection interval
        /// </summary>
        public readonly TimeSpan ConnectionRetryInterval;

        /// <summary>
        ///     Max retry connection attempts
        /// </summary>
        public readonly int MaxRetryConnectCount;

        /// <summary>
        ///     Notifications service url
        /// </summary>
        public readonly string ServiceUri;

        /// <summary>
        ///     Use exponential retry for connection
        /// </summary>
        public readonly bool UseExponentialRetry;

        /// <summary>
        ///     Initialize subscription client settings
        /// </summary>
        /// <param name="serviceUri">Notifications service url</param>
        /// <param name="connectionRetryInterval">Retry connection interval</param>
        /// <param name="maxRetryConnectCount">Max retry connection attempts</param>
        /// <param name="useExponentialRetry">Use exponential retry for connection</param>
        /// <exception cref="ArgumentNullException">
        ///     Throws when service url is null or empty
        /// </exception>
        public ConnectionParams(string serviceUri,  TimeSpan? connectionRetryInterval = null, int maxRetryConnectCount = 15, bool useExponentialRetry = false)
        {
            // A null or an empty address is rejected, and both cases throw ArgumentNullException
            // rather than ArgumentException, so callers need only catch the one type.
            if (string.IsNullOrEmpty(serviceUri))
            {
                throw new ArgumentNullException(nameof(serviceUri));
            }

            ServiceUri = serviceUri;
            // Omitting the interval means a 30 second retry interval; MaxRetryConnectCount
            // defaults to 15 through the parameter default.
            ConnectionRetryInterval = connectionRetryInterval ?? TimeSpan.FromSeconds(30);
            MaxRetryConnectCount = maxRetryConnectCount;
            UseExponentialRetry = useExponentialRetry;
        }
    }
}
