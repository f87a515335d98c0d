/*
 * Stores one subscription that has an asynchronous handler. SubscriptionStateKeeper creates it the
 * first time a type name is subscribed and merges later id filters into Ids. SubscribeOnClient
 * attaches the stored handler to a given client under the type name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AI.Enterprise.Notifications.Client.Interfaces;
using SignalR.Client;

namespace AI.Enterprise.Notifications.Client.SubscriptionState
{
    internal class AsyncSubscriptionStateItem<T> : ISubscriptionStateItem
    {
        public AsyncSubscriptionStateItem(string notificationTypeName, Func<T, Task> handler) { 
            NotificationTypeName = notificationTypeName;
            Handler = handler;
            // Starts empty; it stays empty for subscriptions made without ids.
            Ids = new HashSet<Guid>();
        }
        
        public Func<T, Task> Handler { get; }

        /// <inheritdoc />
        public HashSet<Guid> Ids { get; set; }

        /// <inheritdoc />
        public string NotificationTypeName { get; set; }

        public string MethodName { get; }

        public void SubscribeOnClient(SignalRClient client) 
        {
           client.On<T>(NotificationTypeName, Handler);
        }
    }
}
