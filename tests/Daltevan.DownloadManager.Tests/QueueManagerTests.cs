/*
 * Checks the two queue implementations by emptying them through the queue interface and comparing
 * the order of destination names. The list queue keeps arrival order with EnqueueOnTop items in
 * front, and refuses a second item with the same source URL even under another name. Its GetQueue
 * hands out copies. The priority queue serves higher priorities first and equal ones in arrival
 * order, with EnqueueOnTop ahead of all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Daltevan.DownloadManager.Tests
{
    public class QueueManagerTests
    {
        private static FileDownloadItem Item(string name)
        {
            return new FileDownloadItem(new Uri("http://127.0.0.1/" + name), name);
        }

        private static PriorityFileDownloadItem<int> Item(string name, int priority)
        {
            return new PriorityFileDownloadItem<int>(new Uri("http://127.0.0.1/" + name), name, priority);
        }

        private static List<string> Drain<T>(IDownloadQueueManager<T> queue) where T : IFileDownloadItem
        {
            var names = new List<string>();
            // Peeks, then removes, until the queue is empty; each removal of the peeked item must
            // succeed, or the test fails.
            while (queue.HasItems)
            {
                var next = queue.Peek();
                names.Add(next.DestinationFileName);
                Assert.True(queue.RemoveFromQueue(next));
            }
            return names;
        }

        [Fact]
        public void FileListQueueManagerKeepsArrivalOrder()
        {
            var queue = new FileListQueueManager();
            var a = Item("a");
            Assert.True(queue.Enqueue(a));
            Assert.True(queue.Enqueue(Item("b")));
            // It has the same source URL as a, so it is refused although its name differs.
            Assert.False(queue.Enqueue(new FileDownloadItem(a.SourceUri, "a copy")));
            Assert.True(queue.EnqueueOnTop(Item("top")));
            Assert.False(queue.EnqueueOnTop(Item("b")));

            var copy = queue.GetQueue().ToList();
            Assert.Equal(new[] { "top", "a", "b" }, copy.Select(item => item.DestinationFileName));
            // Each GetQueue call yields new item objects, not the queued ones.
            Assert.NotSame(copy[0], queue.GetQueue().First());
            Assert.True(queue.HasItem(a));

            Assert.Equal(new[] { "top", "a", "b" }, Drain(queue));
            Assert.False(queue.RemoveFromQueue(a));
            // ClearQueue reports false when there was nothing to clear.
            Assert.False(queue.ClearQueue());
            queue.Enqueue(a);
            Assert.True(queue.ClearQueue());
            Assert.Null(queue.Peek());
        }

        [Fact]
        public void FilePriorityQueueManagerTakesHighestPriorityFirst()
        {
            var queue = new FilePriorityQueueDownloadManager<int>();
            Assert.True(queue.Enqueue(Item("low", 1)));
            Assert.True(queue.Enqueue(Item("first 3", 3)));
            Assert.True(queue.Enqueue(Item("high", 5)));
            Assert.True(queue.Enqueue(Item("second 3", 3)));
            // Refused for its URL, whatever its priority.
            Assert.False(queue.Enqueue(Item("high", 0)));
            Assert.True(queue.EnqueueOnTop(Item("top", 0)));

            Assert.Equal(0, queue.Peek().Priority);
            Assert.Equal(new[] { "top", "high", "first 3", "second 3", "low" }, Drain(queue));
        }
    }
}
