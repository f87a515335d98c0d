/*
 * Common shape of stored subscriptions, so one dictionary can hold both synchronous and
 * asynchronous handler entries.
 */
using System;
using System.Collections.Generic;
using SignalR.Client;

namespace AI.Enterprise.Notifications.Client.Interfaces
{
    internal interface ISubscriptionStateItem
    {
        HashSet<Guid> Ids { get; set; }
        string NotificationTypeName { get; set; }
        void SubscribeOnClient(SignalRClient client);
    }
}
