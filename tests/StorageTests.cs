/*
 * Exercises the storage handlers against a live storage account. Table rows are inserted, queried,
 * merged and deleted one at a time and in bulk, a queue message is posted and read back, and a
 * blob is saved, read and deleted. Every test builds its keys, queue name or blob path from a new
 * GUID, so runs don't share data, and each test deletes what it wrote once its checks pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class StorageTests
    {
        [Fact]
        public void TableRoundTripInsertQueryMergeDelete()
        {
            var tsh = new TableStorageHandler();
            string account = Guid.NewGuid().ToString("N");
            var note = new NotesEntity { PartitionKey = account, RowKey = tsh.GenerateRowKey(), Note = "first" };
            Assert.NotNull(tsh.InsertItem("Notes", note, false));
            Assert.Null(tsh.InsertItem("Notes", note, false)); // a second insert of the same key is refused

            CloudTable table = tsh.GetTableReference("Notes");
            var query = new TableQuery<NotesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, account));
            Assert.Equal("first", table.ExecuteQuery(query).Single().Note);

            note.Note = "second";
            // "*" matches any stored ETag, so the merge goes through whatever version the entity
            // last carried.
            note.ETag = "*";
            Assert.NotNull(tsh.Merge("Notes", note, false));
            Assert.Equal("second", table.ExecuteQuery(query).Single().Note);

            Assert.NotNull(tsh.Delete("Notes", note, false));
            Assert.Empty(table.ExecuteQuery(query));
        }

        [Fact]
        public void BulkWritesSpanPartitions()
        {
            var tsh = new TableStorageHandler();
            string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N");
            // Row 0 goes to partition a and rows 1 and 2 go to b, so the counts of 1 and 2 below
            // show that the bulk call wrote to both partitions and not just to the first row's.
            var rows = Enumerable.Range(0, 3).Select(i => new NotesEntity { PartitionKey = i == 0 ? a : b, RowKey = tsh.GenerateRowKey(), Note = "n" + i }).ToList();
            Assert.True(tsh.InsertOrMergeBulk("Notes", rows, false));
            var table = tsh.GetTableReference("Notes");
            Func<string, int> count = pk => table.ExecuteQuery(new TableQuery<NotesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, pk))).Count();
            Assert.Equal(1, count(a));
            Assert.Equal(2, count(b));
            Assert.True(tsh.DeleteBulk("Notes", rows, false));
            Assert.Equal(0, count(b));
        }

        [Fact]
        public void QueueMessageIsPosted()
        {
            // "N" gives 32 lowercase hex digits without hyphens, so the name is 33 characters of
            // letters and digits, which Azure queue names allow.
            string queueName = "t" + Guid.NewGuid().ToString("N");
            new QueueStorageHandler(queueName).InsertMessage("<Message><TenantID>x</TenantID></Message>");
            // The queue is read through the table handler's storage account, so the test expects
            // both handlers to use the same account.
            CloudQueue queue = new TableStorageHandler().GetCloudStorageAccount().CreateCloudQueueClient().GetQueueReference(queueName);
            Assert.Equal("<Message><TenantID>x</TenantID></Message>", queue.GetMessage().AsString);
            queue.Delete();
        }

        [Fact]
        public void BlobIsSavedAndReadBack()
        {
            var blob = new BlobStorageHandler();
            string path = "testfiles/" + Guid.NewGuid().ToString("N") + ".txt";
            string url = blob.SaveFile(new MemoryStream(Encoding.UTF8.GetBytes("contract text")), path);
            Assert.EndsWith(path, url);
            using (var reader = new StreamReader(blob.GetFileFromPath(path)))
                Assert.Equal("contract text", reader.ReadToEnd());
            blob.DeleteFile(path);
            Assert.Null(blob.GetFileFromPath(path));
        }
    }
}
