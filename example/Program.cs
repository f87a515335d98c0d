/*
 * Short console caller of NotificationsClient. It signs in at the server stand-in for its tokens,
 * reads one command a line from standard input, runs it through the client and prints what
 * happened and each notification that its handlers receive. The library logs to the console at
 * debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AI.Enterprise.Contracts;
using AI.Enterprise.Notifications.Client;
using AI.Enterprise.Notifications.Messages.Common;
using Microsoft.Extensions.Logging;

using var loggerFactory = LoggerFactory.Create(b => b.AddConsole().SetMinimumLevel(LogLevel.Debug));
var baseAddress = args.Length > 0 ? args[0] : null;
var provider = new HubTokenProvider(baseAddress);
NotificationsClient client;
try
{
    client = new NotificationsClient(provider, loggerFactory.CreateLogger("Notifications"), $"example-{Environment.ProcessId}",
        new ConnectionParams(baseAddress, TimeSpan.FromSeconds(2), 3), ex =>
        {
            Console.WriteLine($"Error: {ex.Message}");
            return Task.CompletedTask;
        }, useJsonFormatter: args.Length > 1 && args[1] == "json");
}
catch (Exception ex) when (ex is ArgumentNullException || ex is UriFormatException)
{
    Console.WriteLine($"Bad address: {ex.Message}");
    return 1;
}

void Print(Note note)
{
    Console.WriteLine($"Received {note.NotificationTypeName} {note.Id}: {note.Text}");
    if (note.Text == "throw")
    {
        throw new InvalidOperationException("The handler was asked to throw");
    }
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    IReadOnlyCollection<Guid> Ids() => words.Length > 2 ? words.Skip(2).Select(Guid.Parse).ToArray() : null;
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                continue;
            case "connect":
                await client.ConnectAsync();
                break;
            case "subscribe":
                await client.SubscribeOnMessageAsync<Note>(words[1], Print, Ids());
                break;
            case "subscribe-async":
                await client.SubscribeOnMessageAsync<Note>(words[1], async note =>
                {
                    await Task.Yield();
                    Print(note);
                }, Ids());
                break;
            case "send":
                await client.SendMessageAsync("PublishNotification",
                    new Note { NotificationTypeName = words[1], Id = Guid.Parse(words[2]), Text = string.Join(' ', words.Skip(3)) });
                break;
            case "unsubscribe":
                await client.UnsubscribeOnMessageAsync(words[1], Ids());
                break;
            case "status":
                Console.WriteLine($"IsConnected: {client.IsConnected}, LastSyncDate: {client.LastSyncDate}");
                break;
            case "configure":
                var next = new HubTokenProvider(words[1]);
                await client.ConfigureAsync(words[1], next);
                provider = next;
                break;
            case "disconnect":
                await client.DisconnectAsync();
                break;
            case "logout":
                await provider.DisposeAsync();
                break;
            case "dispose":
                await client.DisposeAsync();
                break;
            default:
                Console.WriteLine($"Unknown command {words[0]}");
                continue;
        }

        Console.WriteLine($"{words[0]}: done");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{words[0]} failed: {ex.GetType().Name}: {ex.Message}");
    }
}

return 0;

/// <summary>
///     Notification published and received by the example
/// </summary>
public class Note : MessageBase
{
    /// <summary>Type name, the event it is delivered under</summary>
    public string NotificationTypeName { get; set; }

    /// <summary>Text of the notification</summary>
    public string Text { get; set; }
}

/// <summary>
///     Token provider that signs in at the server stand-in's POST notifyApi/token
/// </summary>
public sealed class HubTokenProvider : ITokenProvider, IAsyncDisposable
{
    private static readonly HttpClient _http = new HttpClient();
    private readonly string _baseAddress;

    /// <summary>
    ///     Create a provider for the service at a base address
    /// </summary>
    public HubTokenProvider(string baseAddress)
    {
        _baseAddress = baseAddress;
    }

    /// <inheritdoc />
    public string CurrentToken { get; private set; }

    /// <inheritdoc />
    public Func<Task> DisposeHandler { get; set; }

    /// <inheritdoc />
    public async Task RefreshTokenAsync(bool force, CancellationToken cancellationToken)
    {
        if (force || CurrentToken == null)
        {
            var response = await _http.PostAsync(new Uri(new Uri(_baseAddress), "notifyApi/token"), null, cancellationToken);
            response.EnsureSuccessStatusCode();
            CurrentToken = await response.Content.ReadAsStringAsync(cancellationToken);
        }
    }

    /// <summary>
    ///     Sign out: calls DisposeHandler, which disconnects the client
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return DisposeHandler == null ? default : new ValueTask(DisposeHandler());
    }
}
