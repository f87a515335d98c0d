/*
 * Stand-in for the notifications service and its sign-in service, which cannot be had. It issues
 * random tokens, accepts hub connections only with an issued token, keeps a subscription table per
 * client id and delivers published notifications to the subscribed clients. Two endpoints make it
 * ask every client to resync its subscriptions or to refresh its token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AI.Enterprise.Notifications.Messages;
using AI.Enterprise.Notifications.Messages.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NotificationsServer
{
    /// <summary>
    ///     Starts the stand-in; tests call Create with "--urls http://127.0.0.1:0" and start it themselves
    /// </summary>
    public static class StubServer
    {
        /// <summary>
        ///     Hub path that the notifications client builds
        /// </summary>
        public const string HubPath = "/notifyApi/notifications";

        /// <summary>
        ///     Run the stand-in until it is stopped
        /// </summary>
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        ///     Build the stand-in without starting it
        /// </summary>
        /// <param name="args">Command line, such as --urls http://127.0.0.1:5080</param>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSignalR().AddMessagePackProtocol();
            builder.Services.AddSingleton<ServerState>();

            var app = builder.Build();
            var state = app.Services.GetRequiredService<ServerState>();
            var logger = app.Services.GetRequiredService<ILogger<ServerState>>();

            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments(HubPath))
                {
                    string token = context.Request.Query["access_token"];
                    var header = context.Request.Headers.Authorization.ToString();
                    if (header.StartsWith("Bearer "))
                    {
                        token = header.Substring("Bearer ".Length);
                    }

                    if (!state.IsIssued(token))
                    {
                        logger.LogInformation("Refused a connection without a valid token");
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                }

                await next();
            });

            app.MapHub<NotificationsHub>(HubPath);
            app.MapPost("/notifyApi/token", () =>
            {
                var token = state.IssueToken();
                logger.LogInformation("Issued token {Token}", token);
                return token;
            });
            app.MapPost("/notifyApi/sync", async (IHubContext<NotificationsHub> hub) =>
            {
                state.ForgetSubscriptions();
                logger.LogInformation("Forgot every subscription, sending NeedSyncClientState");
                await hub.Clients.All.SendAsync("NeedSyncClientState");
            });
            app.MapPost("/notifyApi/refresh-token", async (IHubContext<NotificationsHub> hub) =>
            {
                state.ForgetTokens();
                logger.LogInformation("Forgot every token, sending NeedRefreshToken");
                await hub.Clients.All.SendAsync("NeedRefreshToken");
            });
            return app;
        }
    }

    /// <summary>
    ///     Notification published through the hub: its id, type name and text
    /// </summary>
    public class Notification : MessageBase
    {
        /// <summary>Type name, the event it is delivered under</summary>
        public string NotificationTypeName { get; set; }

        /// <summary>Text of the notification</summary>
        public string Text { get; set; }
    }

    /// <summary>
    ///     Issued tokens, connected clients and their subscriptions, all guarded by one lock
    /// </summary>
    public class ServerState
    {
        private readonly object _sync = new object();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, string> _clientIds = new Dictionary<string, string>();
        // client id → type name → ids, where an empty set means every id
        private readonly Dictionary<string, Dictionary<string, HashSet<Guid>>> _subscriptions =
            new Dictionary<string, Dictionary<string, HashSet<Guid>>>();

        internal string IssueToken()
        {
            var token = Guid.NewGuid().ToString("N");
            lock (_sync)
            {
                _tokens.Add(token);
            }

            return token;
        }

        internal bool IsIssued(string token)
        {
            lock (_sync)
            {
                return token != null && _tokens.Contains(token);
            }
        }

        internal void ForgetTokens()
        {
            lock (_sync)
            {
                _tokens.Clear();
            }
        }

        internal void ForgetSubscriptions()
        {
            lock (_sync)
            {
                _subscriptions.Clear();
            }
        }

        internal void Connect(string connectionId, string clientId)
        {
            lock (_sync)
            {
                _clientIds[connectionId] = clientId;
            }
        }

        internal void Disconnect(string connectionId)
        {
            lock (_sync)
            {
                _clientIds.Remove(connectionId);
            }
        }

        internal void Subscribe(string connectionId, SubscriptionOnNotification subscription)
        {
            lock (_sync)
            {
                var types = GetTypes(connectionId);
                if (!types.TryGetValue(subscription.NotificationTypeName, out var ids))
                {
                    types[subscription.NotificationTypeName] = ids = new HashSet<Guid>();
                }

                ids.UnionWith(subscription.Ids ?? Array.Empty<Guid>());
            }
        }

        internal void Unsubscribe(string connectionId, SubscriptionOnNotification subscription)
        {
            lock (_sync)
            {
                var types = GetTypes(connectionId);
                if (subscription.Ids != null && types.TryGetValue(subscription.NotificationTypeName, out var ids))
                {
                    ids.ExceptWith(subscription.Ids);
                    if (ids.Count > 0)
                    {
                        return;
                    }
                }

                types.Remove(subscription.NotificationTypeName);
            }
        }

        internal string[] GetReceivers(string typeName, Guid id)
        {
            lock (_sync)
            {
                return _clientIds
                    .Where(c => _subscriptions.TryGetValue(c.Value, out var types)
                                && types.TryGetValue(typeName, out var ids)
                                && (ids.Count == 0 || ids.Contains(id)))
                    .Select(c => c.Key)
                    .ToArray();
            }
        }

        internal string GetClientId(string connectionId)
        {
            lock (_sync)
            {
                return _clientIds[connectionId];
            }
        }

        private Dictionary<string, HashSet<Guid>> GetTypes(string connectionId)
        {
            var clientId = _clientIds[connectionId];
            if (!_subscriptions.TryGetValue(clientId, out var types))
            {
                _subscriptions[clientId] = types = new Dictionary<string, HashSet<Guid>>();
            }

            return types;
        }
    }

    /// <summary>
    ///     Hub at /notifyApi/notifications
    /// </summary>
    public class NotificationsHub : Hub
    {
        private readonly ServerState _state;
        private readonly ILogger<NotificationsHub> _logger;

        /// <summary>
        ///     Create the hub over the shared state
        /// </summary>
        public NotificationsHub(ServerState state, ILogger<NotificationsHub> logger)
        {
            _state = state;
            _logger = logger;
        }

        /// <inheritdoc />
        public override Task OnConnectedAsync()
        {
            var clientId = (string)Context.GetHttpContext().Request.Query["clientId"];
            _state.Connect(Context.ConnectionId, clientId);
            _logger.LogInformation("Client {ClientId} connected", clientId);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnDisconnectedAsync(Exception exception)
        {
            _state.Disconnect(Context.ConnectionId);
            _logger.LogInformation("Connection {ConnectionId} closed", Context.ConnectionId);
            return Task.CompletedTask;
        }

        /// <summary>
        ///     Record a subscription of the calling client
        /// </summary>
        public void SubscribeOnNotification(SubscriptionOnNotification subscription)
        {
            _state.Subscribe(Context.ConnectionId, subscription);
            _logger.LogInformation("Client {ClientId} subscribed on {Type} ids [{Ids}]",
                _state.GetClientId(Context.ConnectionId), subscription.NotificationTypeName, FormatIds(subscription));
        }

        /// <summary>
        ///     Drop ids of a subscription, or the whole type when no ids are given
        /// </summary>
        public void UnsubscribeOnNotification(SubscriptionOnNotification subscription)
        {
            _state.Unsubscribe(Context.ConnectionId, subscription);
            _logger.LogInformation("Client {ClientId} unsubscribed from {Type} ids [{Ids}]",
                _state.GetClientId(Context.ConnectionId), subscription.NotificationTypeName, FormatIds(subscription));
        }

        /// <summary>
        ///     Deliver a notification to every client subscribed to its type and id
        /// </summary>
        public async Task PublishNotification(Notification notification)
        {
            if (string.IsNullOrEmpty(notification.NotificationTypeName))
            {
                throw new HubException("A notification needs a type name");
            }

            var receivers = _state.GetReceivers(notification.NotificationTypeName, notification.Id);
            await Clients.Clients(receivers).SendAsync(notification.NotificationTypeName, notification);
            _logger.LogInformation("Delivered {Type} {Id} to {Count} connection(s)",
                notification.NotificationTypeName, notification.Id, receivers.Length);
        }

        private static string FormatIds(SubscriptionOnNotification subscription)
        {
            return string.Join(", ", subscription.Ids ?? Array.Empty<Guid>());
        }
    }
}
