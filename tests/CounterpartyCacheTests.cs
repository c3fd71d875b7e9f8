/*
 * Checks CounterpartyCache against rows written straight into table storage through
 * TableStorageHandler. The cached list for an account keeps what it first read until
 * RefreshCounterpartyCache or UpdateCounterpartyCache changes it. Rows in CounterpartyTemp are
 * laid over the cached ones when the cache is read. Each test instance has its own account key and
 * a WebRequestScope that stays open from construction until Dispose.
 */
using System;
using System.Linq;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvivik.eContracts365.Tests
{
    public class CounterpartyCacheTests : IDisposable
    {
        readonly string account = Guid.NewGuid().ToString("N");
        readonly TableStorageHandler tsh = new TableStorageHandler();

        // The caches are only used inside a web request.
        readonly WebRequestScope request = new WebRequestScope();

        /// <summary>
        /// xUnit creates one instance per test and disposes it afterwards, so every test closes its
        /// own request scope.
        /// </summary>
        public void Dispose()
        {
            request.Dispose();
        }

        CounterpartyEntity Counterparty(string rowKey, string name)
        {
            return new CounterpartyEntity { PartitionKey = account, RowKey = rowKey, CounterpartyName = name };
        }

        [Fact]
        public void CachedListIsKeptUntilRefreshed()
        {
            // The row is stored before the cache's first read, so that read loads it.
            tsh.InsertItem("Counterparty", Counterparty("1", "Acme"), false);
            var cache = new CounterpartyCache();
            Assert.Equal(new[] { "Acme" }, cache.GetCounterpartyCache(account).Select(c => c.CounterpartyName));

            tsh.InsertItem("Counterparty", Counterparty("2", "Globex"), false);
            // Globex is now in storage, but the cache still returns only Acme, the list it read
            // first.
            Assert.Single(cache.GetCounterpartyCache(account));
            // Refresh reloads from storage, and the following Get returns the reloaded list of
            // two.
            Assert.Equal(2, cache.RefreshCounterpartyCache(account).Count);
            Assert.Equal(2, cache.GetCounterpartyCache(account).Count);
        }

        [Fact]
        public void AnEmptyCachedListTakesTheFirstCounterparty()
        {
            var cache = new CounterpartyCache();
            // This first read caches an empty list for the account.
            Assert.Empty(cache.GetCounterpartyCache(account));

            tsh.InsertItem("Counterparty", Counterparty("1", "Acme"), false);
            // Updating by row key adds the newly stored counterparty to the empty cached list.
            cache.UpdateCounterpartyCache(account, "1");
            Assert.Equal(new[] { "Acme" }, cache.GetCounterpartyCache(account).Select(c => c.CounterpartyName));
        }

        [Fact]
        public void StagedRowsOverlayTheCacheUntilTheUpdateTakesThem()
        {
            tsh.InsertItem("Counterparty", Counterparty("1", "Acme"), false);
            var cache = new CounterpartyCache();
            cache.GetCounterpartyCache(account);

            // A CounterpartyTemp row with the same key replaces the cached Acme when the cache is
            // read.
            tsh.InsertItem("CounterpartyTemp", Counterparty("1", "Acme Ltd"), false);
            Assert.Equal("Acme Ltd", cache.GetCounterpartyCache(account).Single().CounterpartyName);

            tsh.MergeOrInsert("Counterparty", Counterparty("1", "Acme Ltd"), false);
            // Once the main table holds the new name, the update returns true and both the typed
            // and the ICounterparty views show it.
            Assert.True(cache.UpdateCounterpartyCache(account, "1"));
            Assert.Equal("Acme Ltd", cache.GetCounterpartyCache(account).Single().CounterpartyName);
            Assert.Equal("Acme Ltd", cache.GetICounterpartyCache(account).Single()["CounterpartyName"].StringValue);
        }
    }
}
