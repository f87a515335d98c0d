/*
 * Small replacement for the outside package SignalR.Client, which cannot be had. It hands the work
 * on to Microsoft.AspNetCore.SignalR.Client: builds the hub connection from SignalRConnectParams
 * (client id as a query parameter, token from the token factory, MessagePack unless JSON is asked
 * for), retries connecting, and keeps one handler per event name.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AI.Enterprise.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace SignalR.Client
{
    /// <summary>
    ///     SignalR hub client
    /// </summary>
    public class SignalRClient : IAsyncDisposable
    {
        private readonly Dictionary<string, IDisposable> _registrations = new Dictionary<string, IDisposable>();
        private SignalRConnectParams _connectParams;
        private Func<CancellationToken, Task<string>> _tokenFactory;
        private HubConnection _connection;

        /// <summary>
        ///     Create a client; nothing connects before ConnectAsync
        /// </summary>
        /// <param name="connectParams">Connection settings</param>
        /// <param name="tokenFactory">Supplies the access token of every connect</param>
        public SignalRClient(SignalRConnectParams connectParams, Func<CancellationToken, Task<string>> tokenFactory)
        {
            _connectParams = connectParams;
            _tokenFactory = tokenFactory;
        }

        /// <summary>Connected status</summary>
        public bool IsConnected => _connection?.State == HubConnectionState.Connected;

        /// <summary>Client id sent with the connection</summary>
        public string ClientId => _connectParams.ClientId;

        private HubConnection Connection => _connection ??= BuildConnection();

        /// <summary>
        ///     Drop the current connection and use new settings for the next connect
        /// </summary>
        /// <param name="connectParams">Connection settings</param>
        /// <param name="tokenFactory">Supplies the access token of every connect</param>
        public async Task ConfigureAsync(SignalRConnectParams connectParams, Func<CancellationToken, Task<string>> tokenFactory)
        {
            await DisposeAsync();
            _connectParams = connectParams;
            _tokenFactory = tokenFactory;
        }

        /// <summary>
        ///     Connect, trying up to MaxRetryCount times; the last failure goes to OnErrorHandler
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="options">Connection invoke options</param>
        public async Task ConnectAsync(CancellationToken cancellationToken, InvokeOptions options)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await Connection.StartAsync(cancellationToken);
                    _connectParams.AfterSuccessConnectHandler?.Invoke(this);
                    return;
                }
                catch (HttpRequestException ex) when (attempt < _connectParams.MaxRetryCount)
                {
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        await _connectParams.OnUnauthorizedHandler(this);
                    }
                    else
                    {
                        await Task.Delay(TimeSpan.FromSeconds(_connectParams.ConnectionRetryIntervalSecond), cancellationToken);
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    await _connectParams.OnErrorHandler(ex);
                    return;
                }
            }
        }

        /// <summary>
        ///     Close the connection; a later ConnectAsync opens it again
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            return _connection?.StopAsync(cancellationToken) ?? Task.CompletedTask;
        }

        /// <summary>
        ///     Stop and drop the connection with its handlers
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            lock (_registrations)
            {
                _registrations.Clear();
            }

            var connection = Interlocked.Exchange(ref _connection, null);
            if (connection != null)
            {
                await connection.DisposeAsync();
            }
        }

        /// <summary>
        ///     Invoke a hub method; a failure on the server is thrown to the caller
        /// </summary>
        /// <param name="methodName">Hub method name</param>
        /// <param name="data">Argument</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public Task SendMessageAsync<T>(string methodName, T data, CancellationToken cancellationToken)
        {
            return Connection.InvokeAsync(methodName, data, cancellationToken);
        }

        /// <summary>
        ///     Handle an event, replacing an earlier handler of that name
        /// </summary>
        public void On<T>(string methodName, Func<T, Task> handler)
        {
            Register(methodName, new[] { typeof(T) }, args => handler((T)args[0]));
        }

        /// <summary>
        ///     Handle an event, replacing an earlier handler of that name
        /// </summary>
        public void On<T>(string methodName, Action<T> handler)
        {
            On<T>(methodName, x =>
            {
                handler(x);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        ///     Handle an event without arguments, replacing an earlier handler of that name
        /// </summary>
        public void On(string methodName, Func<Task> handler)
        {
            Register(methodName, Type.EmptyTypes, _ => handler());
        }

        private void Register(string methodName, Type[] parameterTypes, Func<object[], Task> handler)
        {
            lock (_registrations)
            {
                if (_registrations.Remove(methodName, out var previous))
                {
                    previous.Dispose();
                }

                _registrations[methodName] = Connection.On(methodName, parameterTypes, (args, _) => handler(args), null);
            }
        }

        private HubConnection BuildConnection()
        {
            var builder = new HubConnectionBuilder()
                .WithUrl($"{_connectParams.Uri}?clientId={Uri.EscapeDataString(_connectParams.ClientId)}", options =>
                {
                    options.AccessTokenProvider = () => _tokenFactory(CancellationToken.None);
                    if (_connectParams.HttpMessageHandlerFactory != null)
                    {
                        options.HttpMessageHandlerFactory = _connectParams.HttpMessageHandlerFactory;
                    }
                });
            if (!_connectParams.UseJsonFormatter)
            {
                builder.AddMessagePackProtocol();
            }

            var connection = builder.Build();
            connection.Closed += ex =>
            {
                if (ex != null)
                {
                    _connectParams.OnDisconnectEventHandler?.Invoke(this, ex);
                }

                return Task.CompletedTask;
            };
            return connection;
        }
    }
}
