/*
 * Holds at most one recorded subscription per notification type name, in a dictionary guarded by
 * Sync. NotificationsClient also locks Sync while copying the entries for a resync. Saving creates
 * an entry for a new name and merges in any ids; removing subtracts ids and deletes the entry once
 * its id set is empty, or at once when no ids are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AI.Enterprise.Notifications.Client.Interfaces;
using AI.Enterprise.Notifications.Messages;

namespace AI.Enterprise.Notifications.Client.SubscriptionState
{
    internal class SubscriptionStateKeeper
    {
        /// <summary>
        /// Keyed by type name, so a second subscribe under the same name keeps the first entry and
        /// its handler and only adds ids.
        /// </summary>
        internal readonly Dictionary<string, ISubscriptionStateItem> Subscriptions = new Dictionary<string, ISubscriptionStateItem>();
        internal readonly object Sync = new object();

        internal void DeleteAllSubscriptions()
        {
            lock (Sync)
            {
                Subscriptions.Clear();
            }
        }

        internal void RemoveSubscription(string notificationName, IReadOnlyCollection<Guid> messageIds)
        {
            lock (Sync)
            {
                // An unknown name is ignored without error.
                Subscriptions.TryGetValue(notificationName, out var foundedSubscription);
                if (foundedSubscription == null)
                {
                    return;
                }
                
                if (messageIds != null)
                {
                    foundedSubscription.Ids.RemoveWhere(i => messageIds.Contains(i));
                }
                
                // For example, an entry holding {a, b} keeps {b} after removing {a}, and is
                // deleted after a later removal of {b}; removing without ids deletes it at once.
                if (messageIds == null || foundedSubscription.Ids.Count == 0)
                {
                    Subscriptions.Remove(notificationName);
                }
            }
        }
        
        internal void SaveSubscription<T>(SubscriptionOnNotification subscription, Func<T, Task> handler)
        {
            if (subscription == null)
            {
                return;
            }
            lock (Sync)
            {
                // An existing entry is reused even if it was created by the other overload or with
                // another payload type.
                if (!Subscriptions.TryGetValue(subscription.NotificationTypeName, out var foundedSubscription))
                {
                    foundedSubscription = new AsyncSubscriptionStateItem<T>(subscription.NotificationTypeName, handler);
                    Subscriptions.Add(subscription.NotificationTypeName, foundedSubscription);
                }
				// added for suporting subscription on all messages by notification name
                if (subscription.Ids != null)
                {
				    // Merging into the set drops duplicates, so resubscribing to the same ids does
				    // not grow the set.
				    foundedSubscription.Ids.UnionWith(subscription.Ids);
                }
            }
        }
		
		internal void SaveSubscription<T>(SubscriptionOnNotification subscription, Action<T> handler)
        {
            if (subscription == null)
            {
                return;
            }
            lock (Sync)
            {
                // Same rules as the async overload; only the item type created for a new name
                // differs.
                if (!Subscriptions.TryGetValue(subscription.NotificationTypeName, out var foundedSubscription))
                {
                    foundedSubscription = new SubscriptionStateItem<T>(subscription.NotificationTypeName, handler);
                    Subscriptions.Add(subscription.NotificationTypeName, foundedSubscription);
                }
            
				// added for suporting subscription on all messages by notification name
                if (subscription.Ids != null)
                {
				    foundedSubscription.Ids.UnionWith(subscription.Ids);
                }
            }
        }
    }
}
