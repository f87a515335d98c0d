/*
 * Small replacement for the outside package AI.Enterprise.Notifications.Messages, which cannot be
 * had: the base of every notification, carrying its id.
 */
using System;

namespace AI.Enterprise.Notifications.Messages.Common
{
    /// <summary>
    ///     Base of notification messages
    /// </summary>
    public class MessageBase
    {
        /// <summary>
        ///     Message identifier
        /// </summary>
        public Guid Id { get; set; }
    }
}
