/*
 * Wraps a SignalRClient in a subscription-aware notifications client. The constructor turns the
 * base address into the full hub URI and hands the connection callbacks and a token factory to
 * SignalRClient; the factory is tied to a lifetime cancellation source. Subscribing sends
 * "SubscribeOnNotification" to the server, attaches a traced handler and records the subscription
 * in a SubscriptionStateKeeper. When the server sends "NeedSyncClientState", every recorded
 * subscription is sent again. Server refresh requests and unauthorized responses force a token
 * refresh. ConfigureAsync may run only while disconnected, and both it and DisconnectAsync clear
 * the recorded subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AI.Enterprise.Contracts;
using AI.Enterprise.Notifications.Client.Interfaces;
using AI.Enterprise.Notifications.Client.SubscriptionState;
using AI.Enterprise.Notifications.Messages;
using AI.Enterprise.Notifications.Messages.Common;
using JetBrains.Annotations;
using Logger.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SignalR.Client;

namespace AI.Enterprise.Notifications.Client
{
    /// <summary>
    ///     Notifications client service
    /// </summary>
    /// <inheritdoc cref="INotificationsClient" />
    public sealed class NotificationsClient : INotificationsClient, IAsyncDisposable
    {
        /// <summary>
        /// Resolved against the configured base address by GetFullServiceUri.
        /// </summary>
        private const string _relativeUri = "notifyApi/notifications";
        // Identifies disposal state: 0 - alive, 1 - disposed
        private int _disposeCounter;
        private readonly SignalRClient _client;
        private readonly ILogger _logger;
        private readonly SubscriptionStateKeeper _stateKeeper;
        /// <summary>
        /// Replaced by ConfigureAsync along with _connectParams, so the connection callbacks always
        /// use the latest provider.
        /// </summary>
        private ITokenProvider _tokenProvider;
        private SignalRConnectParams _connectParams;
        /// <summary>
        /// Linked into every token refresh and resync registration, so DisposeAsync can cancel them
        /// all at once.
        /// </summary>
        private CancellationTokenSource _lifetimeCancellation;

        /// <summary>
        ///     Create new instance of NotificationsClient
        /// </summary>
        /// <param name="tokenProvider">Authorization token provider</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="clientId">Unique device id for receive notifications</param>
        /// <param name="onError">Callback for handling unexpected errors</param>
        /// <param name="connectionParams">Notifications connection settings</param>
        /// <param name="httpMessageHandlerFactory">Factory method for add extensibility options</param>
        /// <param name="useJsonFormatter">Use Json messages format</param>
        public NotificationsClient(ITokenProvider tokenProvider, ILogger logger, string clientId, [CanBeNull] Func<Exception, Task> onError, ConnectionParams connectionParams, [NotNull]Func<HttpMessageHandler, HttpMessageHandler> httpMessageHandlerFactory = null,
            bool useJsonFormatter = false) : this(tokenProvider, logger, clientId, connectionParams, onError, httpMessageHandlerFactory, useJsonFormatter)
        { }

        /// <summary>
        ///     Create new instance of NotificationsClient
        /// </summary>
        /// <param name="tokenProvider">Authorization token provider</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="clientId">Unique device id for receive notifications</param>
        /// <param name="connectionErrorHandler">Callback for handling unexpected errors</param>
        /// <param name="connectionParams">Notifications connection settings</param>
        /// <param name="httpMessageHandlerFactory">Factory method for add extensibility options</param>
        /// <param name="useJsonFormatter">Use Json messages format</param>
        public NotificationsClient(ITokenProvider tokenProvider, ILogger logger, string clientId, ConnectionParams connectionParams, [CanBeNull]Func<Exception, Task> connectionErrorHandler, [NotNull]Func<HttpMessageHandler, HttpMessageHandler> httpMessageHandlerFactory = null,
            bool useJsonFormatter = false)
        {
            if (connectionParams == null)
            {
                throw new ArgumentNullException(nameof(connectionParams));
            }

            // A missing logger becomes NullLogger, which lets every later logging call skip null
            // checks.
            _logger = logger ?? NullLogger.Instance;

            ErrorHandler = connectionErrorHandler;
            // Passed as the disconnect event handler: a disconnect with an error is only logged
            // and is not forwarded to ErrorHandler.
            void OnDisconnectedHandler(object sender, Exception exception)
            {
                _logger.LogError(exception, "Notifications client disconnected with error");
            }

            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            _connectParams = new SignalRConnectParams(GetFullServiceUri(connectionParams.ServiceUri), clientId,
                connectionParams.ConnectionRetryInterval, useJsonFormatter, connectionParams.MaxRetryConnectCount,
                AfterSuccessConnectHandler, OnUnauthorizedAccessHandlerAsync, OnErrorAsync, OnDisconnectedHandler, httpMessageHandlerFactory);

            // The token factory reads _lifetimeCancellation when it runs, not when it is created,
            // so it depends on the field assigned below. Each call links that token with the
            // caller's token, refreshes with false, unlike the true used for server-requested
            // refreshes, and returns the provider's current token.
            _client = new SignalRClient(_connectParams, async ct =>
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token, ct);
                await tokenProvider.RefreshTokenAsync(false, cts.Token);
                return tokenProvider.CurrentToken;
            });
            _stateKeeper = new SubscriptionStateKeeper();
            // The provider is given DisconnectAsync as its DisposeHandler, so whenever the
            // provider invokes that handler this connection closes and the stored subscriptions
            // are cleared.
            _tokenProvider.DisposeHandler = () => { return DisconnectAsync(); };
            _lifetimeCancellation = new CancellationTokenSource();
        }

        public bool IsConnected => _client.IsConnected;

        /// <inheritdoc />
        public Func<Exception, Task> ErrorHandler { get; set; }

        /// <summary>
        /// Stays null until the first resync completes, then holds the UTC time of the latest
        /// completed resync.
        /// </summary>
        public DateTime? LastSyncDate { get; private set; }

        /// <summary>
        ///     Async configure client notifier. Update client settings in new instance
        /// </summary>
        /// <param name="serviceUri">Notifications service address</param>
        /// <param name="tokenProvider">Authorization token provider</param>
        /// <exception cref="InvalidOperationException">Throw when calling on connected client</exception>
        /// <exception cref="ArgumentNullException">Invalid construct parameter</exception>
        public Task ConfigureAsync(string serviceUri, ITokenProvider tokenProvider)
        {
            if (IsConnected)
            {
                throw new InvalidOperationException("can't configure started client");
            }

            // Clearing the state before switching services keeps subscriptions made against the
            // old service from being re-sent on the next resync.
            _stateKeeper.DeleteAllSubscriptions();

            var oldTokenProvider = _tokenProvider;
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            // The disconnect handler moves to the new provider, so only it closes this connection.
            oldTokenProvider.DisposeHandler = null;
            _tokenProvider.DisposeHandler = () => { return DisconnectAsync(); };
            // Only the address changes; the client id, format, retry count, disconnect handler and
            // message-handler factory carry over, and the interval is rebuilt from its stored
            // seconds value.
            _connectParams = new SignalRConnectParams(GetFullServiceUri(serviceUri), _connectParams.ClientId,
                TimeSpan.FromSeconds(_connectParams.ConnectionRetryIntervalSecond), _connectParams.UseJsonFormatter,
                _connectParams.MaxRetryCount, AfterSuccessConnectHandler, OnUnauthorizedAccessHandlerAsync, OnErrorAsync,
                _connectParams.OnDisconnectEventHandler, _connectParams.HttpMessageHandlerFactory);

            // This factory captures the new tokenProvider argument, so later token fetches use the
            // replacement provider.
            return _client.ConfigureAsync(_connectParams,
                async ct =>
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token, ct);
                    await tokenProvider.RefreshTokenAsync(false, cts.Token);
                    return tokenProvider.CurrentToken;
                });
        }

        /// <inheritdoc />
        public Task ConnectAsync(CancellationToken cancellationToken = default, InvokeOptions options = default)
        {
            return _client.ConnectAsync(cancellationToken, options);
        }

        /// <inheritdoc />
        public async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            // The state is cleared only after the underlying disconnect succeeds; if that call
            // throws, the subscriptions remain for a later resync.
            await _client.DisconnectAsync(cancellationToken);
            _stateKeeper.DeleteAllSubscriptions();
        }

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            // The atomic swap lets only the first call proceed; repeated or concurrent calls see 1
            // and return at once.
            if (Interlocked.Exchange(ref _disposeCounter, 1) != 0)
            {
                return;
            }

            // With the handler removed first, OnErrorAsync falls back to a completed task, so
            // errors raised during shutdown are no longer forwarded.
            ErrorHandler = null;
            // Cancels in-flight token refreshes and resync registrations that use the lifetime
            // token.
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation = null;
            await _client.DisposeAsync();
        }

        /// <inheritdoc />
        public Task SendMessageAsync<T>(string notificationTypeName, T data, CancellationToken cancellationToken = default)
        {
            return SendInternalAsync(notificationTypeName, data, cancellationToken);
        }

        /// <inheritdoc />
        public async Task SubscribeOnMessageAsync<T>([NotNull]string notificationTypeName, [NotNull] Action<T> handler, IReadOnlyCollection<Guid> messageIds = default, CancellationToken cancellationToken = default)
        {
            _logger.LogDebug($"Subscribe on notification {notificationTypeName}");
            // The server registration comes first, so if it throws, no local handler is attached
            // and nothing is stored for resync.
            var subscription = await RegistrationSubscriptionAsync(notificationTypeName, messageIds, cancellationToken);
            // The synchronous handler is wrapped as a completed-task function so both overloads
            // share the same tracing and error logging.
            _client.On<T>(notificationTypeName, x => HandleMessageWithTraceAsync(x, notificationTypeName, state =>
            {
                handler(state);
                return Task.CompletedTask;
            }));

            // The raw handler is stored, not the traced wrapper; only the subscription's ids and
            // type name are used by resync.
            _stateKeeper.SaveSubscription(subscription, handler);
        }

        /// <inheritdoc />
        public async Task SubscribeOnMessageAsync<T>([NotNull] string notificationTypeName, [NotNull] Func<T, Task> handler, IReadOnlyCollection<Guid> messageIds = default, CancellationToken cancellationToken = default)
        {
            _logger.LogDebug($"Subscribe on notification {notificationTypeName}");
            var subscription = await RegistrationSubscriptionAsync(notificationTypeName, messageIds, cancellationToken);
            _client.On<T>(notificationTypeName, x => HandleMessageWithTraceAsync(x, notificationTypeName, handler));
            _stateKeeper.SaveSubscription(subscription, handler);
        }

        /// <inheritdoc />
        public async Task UnsubscribeOnMessageAsync(string notificationTypeName, IReadOnlyCollection<Guid> messageIds = default, CancellationToken cancellationToken = default)
        {
            _logger.LogDebug($"Unsubscribe on notification {notificationTypeName}");
            // The ids are sent as given, without the array conversion that subscribing applies.
            var subscription = new SubscriptionOnNotification
            {
                Ids = messageIds,
                NotificationTypeName = notificationTypeName
            };

            await SendInternalAsync("UnsubscribeOnNotification", subscription, cancellationToken);
            // Local state changes only after the server call succeeds. Null ids drop the whole
            // entry, as they drop the type on the server.
            _stateKeeper.RemoveSubscription(notificationTypeName, messageIds);
        }

        /// <summary>
        /// Runs after each successful connect and registers the two server-initiated commands on
        /// the connected client.
        /// </summary>
        private void AfterSuccessConnectHandler(SignalRClient client)
        {
            _logger.LogDebug($"Success connect to notifications service. ClientId :{client.ClientId}");
            client.On("NeedSyncClientState", SyncSubscriptionsAsync);
            // A server-requested refresh passes true and uses the lifetime token, so disposing the
            // client cancels a pending refresh.
            client.On("NeedRefreshToken", async () =>
            {
                _logger.LogDebug("Received need refresh token notification. Sending refresh");
                await _tokenProvider.RefreshTokenAsync(true, _lifetimeCancellation.Token);
            });
        }

        /// <summary>
        /// An unauthorized response triggers the same forced refresh as a "NeedRefreshToken"
        /// request.
        /// </summary>
        private Task OnUnauthorizedAccessHandlerAsync(SignalRClient client)
        {
            return _tokenProvider.RefreshTokenAsync(true, _lifetimeCancellation.Token);
        }

        private async Task<SubscriptionOnNotification> RegistrationSubscriptionAsync(
            string notificationTypeName, 
            IReadOnlyCollection<Guid> messageIds = default,
            CancellationToken cancellationToken = default)
        {
            var subscription = new SubscriptionOnNotification
            {
                Ids = messageIds is Guid[] ids ? ids : messageIds?.ToArray(),
                NotificationTypeName = notificationTypeName
            };

            // A failed send propagates to the caller, and the returned subscription is never
            // stored.
            await SendInternalAsync("SubscribeOnNotification", subscription, cancellationToken);

            return subscription;
        }

        /// <summary>
        /// Re-registers every stored subscription with the server, one at a time, in response to
        /// "NeedSyncClientState".
        /// </summary>
        private async Task SyncSubscriptionsAsync()
        {
            await Task.Run(async () =>
            {
                ISubscriptionStateItem[] subscriptions;
                // The snapshot is taken under the keeper's lock, so the loop can await network
                // calls without holding it while Save and Remove calls change the dictionary.
                lock (_stateKeeper.Sync)
                {
                    subscriptions = _stateKeeper
                        .Subscriptions
                        .Select(x => x.Value)
                        .ToArray();
                }

                foreach (var subscription in subscriptions)
                {
                    // Each item is sent with its accumulated id set, so several earlier subscribe
                    // calls under one type name become a single registration.
                    await RegistrationSubscriptionAsync(subscription.NotificationTypeName, subscription.Ids, _lifetimeCancellation.Token);
                }
            });
            // Set only after every registration succeeds; a failed send throws before this line
            // and leaves the previous date.
            LastSyncDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Standard relative resolution applies: a base whose path ends in "/svc/" gives
        /// ".../svc/notifyApi/notifications", while "/svc" without the trailing slash drops that
        /// segment and gives "/notifyApi/notifications".
        /// </summary>
        private string GetFullServiceUri(string baseUri) => new Uri(new Uri(baseUri), _relativeUri).ToString();

        private Task SendInternalAsync<T>(string notificationTypeName, T data, CancellationToken cancellationToken)
        {
            // Every outbound call, including the subscribe and unsubscribe commands, passes
            // through this single method.
            return _client.SendMessageAsync(notificationTypeName, data, cancellationToken);
        }

        private Task OnErrorAsync(Exception ex)
        {
            // With no handler set, errors are swallowed by returning a completed task.
            return ErrorHandler != null ? ErrorHandler(ex) : Task.CompletedTask;
        }

        private async Task HandleMessageWithTraceAsync<T>(T state, string eventName, Func<T, Task> handler)
        {
            var messageType = typeof(T).Name;
            // Payloads that are not MessageBase get a fresh random id, used only to tie the two
            // log lines of one delivery together.
            var messageId = state is MessageBase mb ? mb.Id : Guid.NewGuid();
            _logger.LogDebug($"Received notification {messageType} with id {messageId} for \"{eventName}\" event.");
            _logger.Dump($"Notification {messageType} with id {messageId} data:", state);
            
            try
            {
                await handler(state);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error occured at handling notification {messageType} with id {messageId} for \"{eventName}\" event.");
                // After logging, the exception is rethrown so it still reaches the SignalR client
                // that invoked the handler.
                throw;
            }
            
        }
    }
}
