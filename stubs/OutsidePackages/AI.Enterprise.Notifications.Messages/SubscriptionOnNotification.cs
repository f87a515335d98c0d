/*
 * Small replacement for the outside package AI.Enterprise.Notifications.Messages, which cannot be
 * had: the subscribe and unsubscribe command sent to the notifications hub.
 */
using System;
using System.Collections.Generic;

namespace AI.Enterprise.Notifications.Messages
{
    /// <summary>
    ///     Subscription on a notification type, for all ids or only the listed ones
    /// </summary>
    public class SubscriptionOnNotification
    {
        /// <summary>
        ///     Message identifiers, or null for every message
        /// </summary>
        public IReadOnlyCollection<Guid> Ids { get; set; }

        /// <summary>
        ///     Notification type name
        /// </summary>
        public string NotificationTypeName { get; set; }
    }
}
