/*
 * One test a job of the notifications client, driven as a caller drives it, against the server
 * stand-in started in-process on a free loopback port, then the connection rules those jobs rest
 * on: hub address resolution, retries running out, and a refused token being refreshed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NotificationsServer;
using Xunit;

namespace AI.Enterprise.Notifications.Client.Tests
{
    public class NotificationsClientTests
    {
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Two ids, new on each run, let a test tell a listed id (_a) from an unlisted one (_b).
        /// </summary>
        private static readonly Guid _a = Guid.NewGuid();
        private static readonly Guid _b = Guid.NewGuid();

        [Fact]
        public void SettingsRefuseEmptyAddressAndDefaultTheRetries()
        {
            Assert.Throws<ArgumentNullException>(() => new ConnectionParams(null));
            Assert.Throws<ArgumentNullException>(() => new ConnectionParams(""));
            var settings = new ConnectionParams("http://127.0.0.1/");
            // When only the address is given, the test expects a 30 second retry wait and 15
            // tries.
            Assert.Equal(TimeSpan.FromSeconds(30), settings.ConnectionRetryInterval);
            Assert.Equal(15, settings.MaxRetryConnectCount);
        }

        [Fact]
        public async Task ConnectReachesTheHubWithClientIdThroughTheHandlerFactory()
        {
            await using var server = await StartServerAsync();
            var uris = new ConcurrentQueue<Uri>();
            // The Recording factory captures the URI of every HTTP request that the hub connection
            // sends.
            await using var client = Create(BaseOf(server), new HubTokenProvider(BaseOf(server)), factory: Recording(uris));

            await client.ConnectAsync();

            Assert.True(client.IsConnected);
            Assert.StartsWith(BaseOf(server) + "notifyApi/notifications/negotiate?clientId=test-client", uris.First().ToString());
        }

        [Fact]
        public async Task HubAddressResolvesAgainstTheBaseAndRetriesRunOutIntoErrorHandler()
        {
            await using var server = await StartServerAsync();
            var uris = new ConcurrentQueue<Uri>();
            var errors = new ConcurrentQueue<Exception>();
            await using var underSvc = Create(BaseOf(server) + "svc/", new HubTokenProvider(BaseOf(server)), factory: Recording(uris),
                onError: ex =>
                {
                    errors.Enqueue(ex);
                    return Task.CompletedTask;
                });
            await using var besideSvc = Create(BaseOf(server) + "svc", new HubTokenProvider(BaseOf(server)));

            await underSvc.ConnectAsync();
            await besideSvc.ConnectAsync();

            Assert.False(underSvc.IsConnected);
            // Two negotiate requests match the retry count of 2 that Create passes. The single
            // error shows that the handler is called only once, after the last try.
            Assert.Equal(2, uris.Count(u => u.AbsolutePath == "/svc/notifyApi/notifications/negotiate"));
            Assert.Single(errors);
            Assert.True(besideSvc.IsConnected);
        }

        [Fact]
        public async Task RefusedTokenIsRefreshedByForceAndTheNextTryConnects()
        {
            await using var server = await StartServerAsync();
            var provider = new HubTokenProvider(BaseOf(server));
            // The provider now holds an issued token. RefreshTokenAsync fetches again only when
            // forced or when no token is held.
            await provider.RefreshTokenAsync(false, CancellationToken.None);
            var refused = provider.CurrentToken;
            await PostAsync(server, "notifyApi/refresh-token");
            await using var client = Create(BaseOf(server), provider);

            await client.ConnectAsync();

            Assert.True(client.IsConnected);
            // A changed token can only come from a forced refresh, because a token was already
            // held.
            Assert.NotEqual(refused, provider.CurrentToken);
        }

        [Fact]
        public async Task FailureOfTheHubMethodReachesTheSender()
        {
            await using var server = await StartServerAsync();
            await using var client = await ConnectAsync(server);

            // An empty type name makes PublishNotification throw HubException, which the test
            // expects to surface from SendMessageAsync.
            await Assert.ThrowsAsync<HubException>(() => PublishAsync(client, "", _a));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SubscribedHandlersReceiveListedIdsWithTraceAndLoggedErrors(bool useJsonFormatter)
        {
            await using var server = await StartServerAsync();
            var logger = new RecordingLogger();
            await using var client = await ConnectAsync(server, useJsonFormatter, logger);
            var received = new ConcurrentQueue<Guid>();
            await client.SubscribeOnMessageAsync<Note>("news", note => received.Enqueue(note.Id), new[] { _a });
            await client.SubscribeOnMessageAsync<Note>("alerts", note => throw new InvalidOperationException(note.Text));

            await PublishAsync(client, "news", _b);
            await PublishAsync(client, "news", _a);
            await PublishAsync(client, "alerts", _b, "broken handler");

            // Delivery arrives after PublishAsync returns, so the test polls for the logged text
            // and the recorded exception.
            await WaitUntilAsync(() => logger.Lines.Any(l => l.Contains("broken handler")) && logger.Errors.Any());
            // _b was published to "news" but filtered out on the server, so only _a arrives.
            Assert.Equal(new[] { _a }, received);
            Assert.Contains(logger.Lines, l => l.Contains($"Received notification Note with id {_a} for \"news\" event."));
            Assert.Contains(logger.Lines, l => l.Contains($"Notification Note with id {_a} data:") && l.Contains("\"Text\""));
            Assert.IsType<InvalidOperationException>(logger.Errors.Single());
        }

        [Fact]
        public async Task UnsubscribeDropsListedIdsThenTheType()
        {
            await using var server = await StartServerAsync();
            await using var client = await ConnectAsync(server);
            await client.SubscribeOnMessageAsync<Note>("news", _ => { }, new[] { _a, _b });

            // Removing _a leaves {_b}. Because that set is not empty, the type stays subscribed
            // for _b alone.
            await client.UnsubscribeOnMessageAsync("news", new[] { _a });
            Assert.Equal(new[] { "test-client" }, Receivers(server, "news", _b));
            Assert.Empty(Receivers(server, "news", _a));

            // With no ids, the whole type is removed. The same happens when removing listed ids
            // empties the set, so an emptied set never turns into "every id".
            await client.UnsubscribeOnMessageAsync("news");
            Assert.Empty(Receivers(server, "news", _b));
            // A resync clears the server table and asks the client to resend its subscriptions. If
            // "news" is still absent, the client dropped its own record as well.
            await ResyncAsync(server, client);
            Assert.Empty(Receivers(server, "news", _b));
        }

        [Fact]
        public async Task ResyncSendsEverySubscriptionAgainAndSetsLastSyncDate()
        {
            await using var server = await StartServerAsync();
            await using var client = await ConnectAsync(server);
            await client.SubscribeOnMessageAsync<Note>("news", _ => Task.CompletedTask, new[] { _a });
            await client.SubscribeOnMessageAsync<Note>("alerts", _ => Task.CompletedTask);

            await ResyncAsync(server, client);

            Assert.Equal(new[] { "test-client" }, Receivers(server, "news", _a));
            // "alerts" was subscribed without ids, so it matches _b as well.
            Assert.Equal(new[] { "test-client" }, Receivers(server, "alerts", _b));
        }

        [Fact]
        public async Task ServerRequestedRefreshFetchesANewToken()
        {
            await using var server = await StartServerAsync();
            var provider = new HubTokenProvider(BaseOf(server));
            await using var client = Create(BaseOf(server), provider);
            await client.ConnectAsync();
            var first = provider.CurrentToken;

            await PostAsync(server, "notifyApi/refresh-token");

            await WaitUntilAsync(() => provider.CurrentToken != first);
        }

        [Fact]
        public async Task ConfigureIsRefusedWhileConnectedAndThenMovesToTheNewServerWithoutOldSubscriptions()
        {
            await using var first = await StartServerAsync();
            await using var second = await StartServerAsync();
            await using var client = await ConnectAsync(first);
            await client.SubscribeOnMessageAsync<Note>("news", _ => { });
            var provider = new HubTokenProvider(BaseOf(second));

            // While the client is connected, configuring is expected to fail with
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConfigureAsync(BaseOf(second), provider));
            // Stopping the first server closes the connection, which lets the next configure go
            // through.
            await first.StopAsync();
            await WaitUntilAsync(() => !client.IsConnected);
            await client.ConfigureAsync(BaseOf(second), provider);
            await client.ConnectAsync();
            await ResyncAsync(second, client);

            Assert.NotNull(provider.CurrentToken);
            // The old "news" subscription is expected to be gone after moving servers, so the
            // resync sends nothing for it.
            Assert.Empty(Receivers(second, "news", _a));
        }

        [Fact]
        public async Task ProviderDisposeHandlerDisconnectsAndClearsSubscriptions()
        {
            await using var server = await StartServerAsync();
            var provider = new HubTokenProvider(BaseOf(server));
            await using var client = Create(BaseOf(server), provider);
            await client.ConnectAsync();
            await client.SubscribeOnMessageAsync<Note>("news", _ => { });

            // DisposeAsync runs the provider's DisposeHandler, which the test expects the client
            // to have set so that it disconnects.
            await provider.DisposeAsync();
            Assert.False(client.IsConnected);

            await client.ConnectAsync();
            await ResyncAsync(server, client);
            // The reconnect and resync show that the subscriptions were cleared along with the
            // connection.
            Assert.Empty(Receivers(server, "news", _a));
        }

        [Fact]
        public async Task DisposeStopsTheConnectionOnceAndDropsTheErrorHandler()
        {
            await using var server = await StartServerAsync();
            var client = Create(BaseOf(server), new HubTokenProvider(BaseOf(server)), onError: _ => Task.CompletedTask);
            await client.ConnectAsync();

            await client.DisposeAsync();
            // A second dispose is expected not to throw.
            await client.DisposeAsync();

            Assert.False(client.IsConnected);
            Assert.Null(client.ErrorHandler);
        }

        private static async Task<WebApplication> StartServerAsync()
        {
            // Port 0 lets the system pick a free port, so tests can run side by side.
            var server = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
            await server.StartAsync();
            return server;
        }

        private static string BaseOf(WebApplication server) => server.Urls.First() + "/";

        private static string[] Receivers(WebApplication server, string typeName, Guid id)
        {
            var state = server.Services.GetRequiredService<ServerState>();
            // GetReceivers returns connection ids, which are mapped to client ids so that
            // assertions can compare against "test-client".
            return state.GetReceivers(typeName, id).Select(state.GetClientId).ToArray();
        }

        private static async Task PostAsync(WebApplication server, string path)
        {
            (await _http.PostAsync(BaseOf(server) + path, null)).EnsureSuccessStatusCode();
        }

        private static async Task ResyncAsync(WebApplication server, NotificationsClient client)
        {
            await PostAsync(server, "notifyApi/sync");
            // Completion is detected by LastSyncDate becoming set.
            await WaitUntilAsync(() => client.LastSyncDate != null);
        }

        private static NotificationsClient Create(string baseAddress, HubTokenProvider provider, bool useJsonFormatter = false,
            ILogger logger = null, Func<HttpMessageHandler, HttpMessageHandler> factory = null, Func<Exception, Task> onError = null)
        {
            // A 50 ms wait and two tries keep the exhausted-retry path in the tests under a
            // second.
            return new NotificationsClient(provider, logger, "test-client", onError,
                new ConnectionParams(baseAddress, TimeSpan.FromMilliseconds(50), 2), factory, useJsonFormatter);
        }

        private static async Task<NotificationsClient> ConnectAsync(WebApplication server, bool useJsonFormatter = false, ILogger logger = null)
        {
            var client = Create(BaseOf(server), new HubTokenProvider(BaseOf(server)), useJsonFormatter, logger);
            await client.ConnectAsync();
            // Every test that uses this helper starts from a live connection.
            Assert.True(client.IsConnected);
            return client;
        }

        private static Task PublishAsync(NotificationsClient client, string typeName, Guid id, string text = "")
        {
            return client.SendMessageAsync("PublishNotification", new Note { NotificationTypeName = typeName, Id = id, Text = text });
        }

        private static Func<HttpMessageHandler, HttpMessageHandler> Recording(ConcurrentQueue<Uri> uris)
        {
            return inner => new RecordingHandler(inner, uris);
        }

        private static async Task WaitUntilAsync(Func<bool> condition)
        {
            // The helper polls up to 200 times at 25 ms, about five seconds. The final assertion
            // fails the test if the condition never holds.
            for (var i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(25);
            }

            Assert.True(condition());
        }

        private sealed class RecordingHandler : DelegatingHandler
        {
            private readonly ConcurrentQueue<Uri> _uris;

            public RecordingHandler(HttpMessageHandler inner, ConcurrentQueue<Uri> uris) : base(inner)
            {
                _uris = uris;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The URI is recorded before forwarding, so requests that fail are counted too.
                _uris.Enqueue(request.RequestUri);
                return base.SendAsync(request, cancellationToken);
            }
        }

        private sealed class RecordingLogger : ILogger
        {
            /// <summary>
            /// Each formatted message is kept, including debug ones, because IsEnabled always
            /// returns true.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<Exception> Errors = new ConcurrentQueue<Exception>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                Lines.Enqueue(formatter(state, exception));
                if (exception != null)
                {
                    // Only entries logged with an exception land here, which lets a test pick out
                    // handler failures.
                    Errors.Enqueue(exception);
                }
            }
        }
    }
}
