/*
 * Checks how the external data service stores values in the front's CustomData and in order
 * external data. The tests cover the sweep of expired entries on start, the retry of order writes
 * until the order exists, which queued writes are dropped, and the order of lookup for reads.
 * Asynchronous effects are awaited with Thread.Sleep and by polling with FrontHost.WaitUntil.
 */
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Threading;
using Xunit;

namespace Plugin.Sdk.Tests
{
    public class ExternalDataServiceTests
    {
        [Fact]
        public void CustomDataIsReadBackPerOrderAndNot()
        {
            using var front = new FrontHost();
            // The order is never added to the front, because CustomData keys do not need the order
            // to exist.
            var order = new Order(1);

            front.ExternalData.SetCustomData("key", "terminal");
            front.ExternalData.SetCustomData("key", "order", order);

            Assert.Equal("terminal", front.ExternalData.TryGetCustomData("key"));
            Assert.Equal("order", front.ExternalData.TryGetCustomData("key", order));
            // The per-order value lands under "key-" followed by the order id, so it does not
            // collide with the plain "key" written for the terminal.
            Assert.NotNull(front.Operations.TryGetCustomData($"key-{order.Id}"));
            Assert.Null(front.ExternalData.TryGetCustomData("unknown"));
        }

        [Fact]
        public void SweepRemovesIdleSlidingAndOldAbsoluteEntries()
        {
            using var front = new FrontHost();
            var expiry = TimeSpan.FromSeconds(1.5);
            // Timeline: all entries are set at t=0 and expire after 1.5 s. At t=1.0 "absolute" and
            // "slidingRead" are read, and the restart comes at t=1.6.
            front.ExternalData.SetCustomData("absolute", "a", cacheExpiration: new() { CacheExpiration = expiry, UseSlidingExpiration = false });
            front.ExternalData.SetCustomData("slidingRead", "b", cacheExpiration: new() { CacheExpiration = expiry });
            front.ExternalData.SetCustomData("slidingIdle", "c", cacheExpiration: new() { CacheExpiration = expiry });
            // With no options, "long" is expected to outlive the 1.6 s of this test.
            front.ExternalData.SetCustomData("long", "d");

            Thread.Sleep(1000);
            front.ExternalData.TryGetCustomData("absolute");
            front.ExternalData.TryGetCustomData("slidingRead");
            Thread.Sleep(600);
            // A new start sweeps at once.
            front.Restart();

            // The sweep runs in the background, so removal is polled rather than checked once.
            Assert.True(FrontHost.WaitUntil(() => front.Operations.TryGetCustomData("slidingIdle") is null));
            Assert.True(FrontHost.WaitUntil(() => front.Operations.TryGetCustomData("absolute") is null));
            Assert.Equal("b", front.ExternalData.TryGetCustomData("slidingRead"));
            Assert.Equal("d", front.ExternalData.TryGetCustomData("long"));
        }

        [Fact]
        public void OrderDataIsWrittenOnceTheOrderAppears()
        {
            using var front = new FrontHost();
            var order = new Order(1);

            // The front does not know the order yet, so this write fails and must wait in the
            // retry queue.
            front.ExternalData.SetOrderExternalData("key", "value", order);
            Thread.Sleep(1500);
            // The order only appears after 1.5 s of failed attempts, which shows that retries
            // continue rather than giving up after the first one.
            front.Operations.AddOrder(order);

            Assert.True(FrontHost.WaitUntil(() => front.Operations.TryGetOrderExternalDataByKey(order, "key") == "value"));
            Assert.Equal("value", front.ExternalData.TryGetOrderExternalData("key", order));
        }

        [Fact]
        public void RetryDropsDeletedOrdersAndPublicDataOfClosedOnes()
        {
            using var front = new FrontHost();
            var closedPrivate = new Order(1, OrderStatus.Closed);
            var closedPublic = new Order(2, OrderStatus.Closed);
            var deleted = new Order(3, OrderStatus.Deleted);

            // The queue is walked from its end, so the private write is the last one tried.
            front.ExternalData.SetOrderExternalData("key", "private", closedPrivate, new() { IsPublic = false });
            front.ExternalData.SetOrderExternalData("key", "public", closedPublic);
            front.ExternalData.SetOrderExternalData("key", "deleted", deleted);
            // All three orders are added after their writes, so all three writes sit in the retry
            // queue at the same time.
            front.Operations.AddOrder(closedPrivate);
            front.Operations.AddOrder(closedPublic);
            front.Operations.AddOrder(deleted);

            // The private write is tried last, so once it has landed the other two have already
            // been handled. Their nulls below therefore mean they were dropped, not merely still
            // waiting.
            Assert.True(FrontHost.WaitUntil(() => front.Operations.TryGetOrderExternalDataByKey(closedPrivate, "key") == "private"));
            Assert.Null(front.Operations.TryGetOrderExternalDataByKey(closedPublic, "key"));
            Assert.Null(front.Operations.TryGetOrderExternalDataByKey(deleted, "key"));
        }

        [Fact]
        public void OrderDataIsLookedUpInAppCacheThenCustomDataThenTheOrder()
        {
            using var front = new FrontHost();
            var order = new Order(1);
            front.Operations.AddOrder(order);
            var credentials = front.Operations.GetCredentials();

            // With default options, the local copy goes to the app cache.
            front.ExternalData.SetOrderExternalData("cached", "app cache", order);
            // This writes a different value for "cached" into CustomData, so the app cache must
            // take precedence over it.
            front.ExternalData.SetCustomData("cached", "custom data", order);
            front.ExternalData.SetOrderExternalData("custom", "custom data", order, new() { CacheType = CacheType.CustomData });
            // The front's value overwrites all three keys, so each read below shows which store
            // wins.
            foreach (var key in new[] { "cached", "custom", "front" })
                front.Operations.AddOrderExternalData(key, new ExternalDataItem("front", true), order, credentials);

            Assert.Equal("app cache", front.ExternalData.TryGetOrderExternalData("cached", order));
            // "custom" has no app cache copy, so CustomData is consulted before the order's own
            // data.
            Assert.Equal("custom data", front.ExternalData.TryGetOrderExternalData("custom", order));
            Assert.Equal("front", front.ExternalData.TryGetOrderExternalData("front", order));
            // Order 2 was never added to the front, and the read is expected to give null rather
            // than an exception.
            Assert.Null(front.ExternalData.TryGetOrderExternalData("front", new Order(2)));
        }
    }
}
