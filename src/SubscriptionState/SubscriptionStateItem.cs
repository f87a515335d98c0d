/*
 * Synchronous-handler counterpart of AsyncSubscriptionStateItem, created by the keeper's Action
 * overload. It keeps the type name, the accumulated id filter set and the handler, which
 * SubscribeOnClient attaches to a client under the type name.
 */
using System;
using System.Collections.Generic;
using AI.Enterprise.Notifications.Client.Interfaces;
using SignalR.Client;

namespace AI.Enterprise.Notifications.Client.SubscriptionState
{

    internal class SubscriptionStateItem<T> : ISubscriptionStateItem
    {
        public SubscriptionStateItem(string notificationTypeName, Action<T> handler) { 
            NotificationTypeName = notificationTypeName;
            Handler = handler;
            Ids = new HashSet<Guid>();
        }
        
        public Action<T> Handler { get; }

        public HashSet<Guid> Ids { get; set; }

        public string NotificationTypeName { get; set; }

        public void SubscribeOnClient(SignalRClient client) 
        {
            client.On<T>(NotificationTypeName, Handler);
        }
    }
}
