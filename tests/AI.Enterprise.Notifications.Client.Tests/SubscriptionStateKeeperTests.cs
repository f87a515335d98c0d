/*
 * Rules of the recorded subscriptions that a resync sends again: ids merge per type name, and
 * removal drops ids, then the type once no ids are left or when no ids are given.
 */
using System;
using AI.Enterprise.Notifications.Client.SubscriptionState;
using AI.Enterprise.Notifications.Messages;
using Xunit;

namespace AI.Enterprise.Notifications.Client.Tests
{
    /// <summary>
    /// Two xUnit facts each build a fresh SubscriptionStateKeeper, drive it through saves and
    /// removals, and then inspect its Subscriptions dictionary, keyed by type name. No keeper state
    /// carries between tests; only the two static ids are shared.
    /// </summary>
    public class SubscriptionStateKeeperTests
    {
        /// <summary>
        /// The ids are random on every run, since the tests only need two distinct values compared
        /// by equality.
        /// </summary>
        private static readonly Guid _a = Guid.NewGuid();
        private static readonly Guid _b = Guid.NewGuid();

        [Fact]
        public void IdsMergeAndRemovalDropsIdsThenTheType()
        {
            var keeper = new SubscriptionStateKeeper();
            // The string callback is ignored here; the assertions check only the recorded state.
            keeper.SaveSubscription(new SubscriptionOnNotification { NotificationTypeName = "news", Ids = new[] { _a } }, (string _) => { });
            keeper.SaveSubscription(new SubscriptionOnNotification { NotificationTypeName = "news", Ids = new[] { _a, _b } }, (string _) => { });
            // Saving a and then a and b yields a then b once each, so a repeated id is not
            // duplicated and its first-seen order holds.
            Assert.Equal(new[] { _a, _b }, keeper.Subscriptions["news"].Ids);

            keeper.RemoveSubscription("news", new[] { _a });
            Assert.Equal(new[] { _b }, keeper.Subscriptions["news"].Ids);
            keeper.RemoveSubscription("news", new[] { _b });
            Assert.Empty(keeper.Subscriptions);
        }

        [Fact]
        public void RemovalWithoutIdsDropsTheType()
        {
            var keeper = new SubscriptionStateKeeper();
            keeper.SaveSubscription(new SubscriptionOnNotification { NotificationTypeName = "news", Ids = new[] { _a } }, (string _) => { });
            keeper.SaveSubscription(new SubscriptionOnNotification { NotificationTypeName = "all" }, (string _) => { });
            // A subscription saved without ids is kept with an empty id list, not null.
            Assert.Empty(keeper.Subscriptions["all"].Ids);

            keeper.RemoveSubscription("news", null);
            // Only "all" is left, so removing "news" with null ids leaves other types alone.
            Assert.Equal(new[] { "all" }, keeper.Subscriptions.Keys);
        }
    }
}
