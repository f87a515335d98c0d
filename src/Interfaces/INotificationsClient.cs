using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AI.Enterprise.Contracts;

namespace AI.Enterprise.Notifications.Client.Interfaces
{
    /// <summary>
    ///     Notifications client service contract
    /// </summary>
    public interface INotificationsClient
    {
        /// <summary>
        ///     Client connected status
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        ///     Last round subscription sync date
        /// </summary>
        DateTime? LastSyncDate { get; }

        /// <summary>
        ///     Callback for handling unexpected errors
        /// </summary>
        Func<Exception, Task> ErrorHandler { get; set; }

        /// <summary>
        ///     Initialize client notifier connection
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="options">Connection invoke options</param>
        Task ConnectAsync(CancellationToken cancellationToken = default, InvokeOptions options = default);

        /// <summary>
        ///     Close client connection and clear subscriptions state
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        Task DisconnectAsync(CancellationToken cancellationToken = default);

        /// <summary>
        ///     Send request to notification service
        /// </summary>
        /// <param name="notificationTypeName">Notification service method name</param>
        /// <param name="data">Transport data model</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <typeparam name="T">Transport data model type</typeparam>
        Task SendMessageAsync<T>(string notificationTypeName, T data, CancellationToken cancellationToken = default);

        /// <summary>
        ///     Subscribe on notification of specific type
        /// </summary>
        /// <param name="notificationTypeName">Notification method name</param>
        /// <param name="handler">Notification handler</param>
        /// <param name="messageIds">List of message identifiers for filtering notification messages for specific messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <typeparam name="T">Notification data transfer object type</typeparam>
        Task SubscribeOnMessageAsync<T>(string notificationTypeName, Action<T> handler, IReadOnlyCollection<Guid> messageIds = null, CancellationToken cancellationToken = default);

        /// <summary>
        ///     Subscribe on notification of specific type
        /// </summary>
        /// <param name="notificationTypeName">Notification method name</param>
        /// <param name="handler">Notification handler</param>
        /// <param name="messageIds">List of message identifiers for filtering notification messages for specific messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <typeparam name="T">Notification data transfer object type</typeparam>
        Task SubscribeOnMessageAsync<T>(string notificationTypeName, Func<T, Task> handler, IReadOnlyCollection<Guid> messageIds = null, CancellationToken cancellationToken = default);

        /// <summary>
        ///     Unsubscribe on notification
        /// </summary>
        /// <param name="notificationTypeName">Notification method name</param>
        /// <param name="messageIds">List of message identifiers for unsubscribe</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task UnsubscribeOnMessageAsync(string notificationTypeName, IReadOnlyCollection<Guid> messageIds = null, CancellationToken cancellationToken = default);
    }
}
