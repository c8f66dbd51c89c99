/*
 * Drives the generic download manager end to end against the local test server. A test subclass
 * gets each item's receiver from a supplied function and stores each item's chunks in a
 * MemoryStream at their offsets. It also records every raised event, progress value and log tag in
 * concurrent collections, because the downloads run on a thread other than the test's. Each test
 * queues items, starts the manager and waits, with a 30-second limit, for the queue to empty. It
 * then stops the manager and checks the stored bytes and the event order for each item.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Daltevan.DownloadManager.Log;
using Xunit;

namespace Daltevan.DownloadManager.Tests
{
    public class BaseFileDownloadManagerTests : IClassFixture<TestServer>
    {
        private readonly TestServer server;

        public BaseFileDownloadManagerTests(TestServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// The caller's part: keeps each item's chunks in memory and writes down what was raised.
        /// </summary>
        private sealed class Manager : BaseFileDownloadManager<IFileDownloadItem>, ILogger
        {
            /// <summary>
            /// Chooses the receiver for each item; each test supplies its own, so one subclass
            /// covers plain, ranged and already finished downloads.
            /// </summary>
            private readonly Func<IFileDownloadItem, IDownloadStreamReceiver<IFileDownloadItem>> receiver;

            public readonly ConcurrentDictionary<string, MemoryStream> Files = new ConcurrentDictionary<string, MemoryStream>();
            public readonly ConcurrentDictionary<string, int?> Progress = new ConcurrentDictionary<string, int?>();
            public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string> LogTags = new ConcurrentQueue<string>();
            /// <summary>
            /// Runs on the download thread after each chunk is stored, so a test can block it there
            /// to hold an item mid-download; it does nothing by default.
            /// </summary>
            public Action<IFileDownloadItem> ChunkRead = item => { };

            public Manager(Func<IFileDownloadItem, IDownloadStreamReceiver<IFileDownloadItem>> receiver, FileListQueueManager queue = null)
                : base(queue ?? new FileListQueueManager())
            {
                this.receiver = receiver;
                // Routes the base class's log calls to Debug, where only their tags are kept.
                Logger = this;
            }

            public void Debug(string tag, string message)
            {
                LogTags.Enqueue(tag);
            }

            protected override IDownloadStreamReceiver<IFileDownloadItem> OnDownloadStreamRequested(IFileDownloadItem downloadItem)
            {
                return receiver(downloadItem);
            }

            public override Task OnStreamChunkRead(FileDownloadManagerItemChunkReadEventArgs e)
            {
                // Keeps one stream per destination name. Setting Position to the chunk's offset
                // before writing places ranged chunks correctly; a MemoryStream written past its
                // end zero-fills the gap and grows.
                var file = Files.GetOrAdd(e.DownloadItem.DestinationFileName, name => new MemoryStream());
                file.Position = e.StreamOffset;
                file.Write(e.ChunkBuffer, 0, e.ChunkLength);
                ChunkRead(e.DownloadItem);
                return Task.CompletedTask;
            }

            protected override void OnItemDownloadStarted(DownloadManagerItemEventArgs<IFileDownloadItem> e)
            {
                Events.Enqueue(e.DownloadItem.DestinationFileName + " started");
            }

            protected override void OnItemDownloadProgress(DownloadManagerItemProgressEventArgs<IFileDownloadItem> e)
            {
                Progress[e.DownloadItem.DestinationFileName] = e.Progress;
            }

            protected override void OnItemDownloadFinished(DownloadManagerItemEventArgs<IFileDownloadItem> e)
            {
                Events.Enqueue(e.DownloadItem.DestinationFileName + " finished");
            }

            protected override void OnItemDownloadError(DownloadManagerItemErrorEventArgs<IFileDownloadItem> e)
            {
                Events.Enqueue(e.DownloadItem.DestinationFileName + " error");
            }

            protected override void OnItemDownloadCancelled(DownloadManagerItemEventArgs<IFileDownloadItem> e)
            {
                Events.Enqueue(e.DownloadItem.DestinationFileName + " cancelled");
            }

            protected override void OnQueueItemRemoved(DownloadManagerQueueItemRemovedEventArgs<IFileDownloadItem> e)
            {
                Events.Enqueue(e.DownloadItem.DestinationFileName + " removed " + e.UserRequested);
            }

            protected override void OnQueueEmpty()
            {
                Events.Enqueue("queue empty");
            }

            public string[] EventsOf(string name)
            {
                // The trailing space keeps a name from matching another name that begins with it,
                // and each item's events come back in the order they were raised.
                return Events.Where(line => line.StartsWith(name + " ")).ToArray();
            }
        }

        /// <summary>
        /// Finished at once: its StartOffset is already at its ContentLength.
        /// </summary>
        private sealed class CompleteReceiver : HttpStreamReceiver<IFileDownloadItem>
        {
            public CompleteReceiver(long length)
            {
                StartOffset = length;
                ContentLength = length;
            }
        }

        /// <summary>
        /// Runs Late when the loop finds the queue empty for the second time, at the loop's last
        /// look before it goes idle, where another thread's Enqueue can land.
        /// </summary>
        private sealed class LateEnqueueQueue : FileListQueueManager, IDownloadQueueManager<IFileDownloadItem>
        {
            /// <summary>
            /// Runs once, on the thread that reads HasItems, at the second empty look.
            /// </summary>
            public Action Late;
            private int emptyLooks;

            /// <summary>
            /// Hides the base property, and because the class also lists the queue interface, calls
            /// made through that interface reach this getter instead of the base one. The counter
            /// rises only on empty looks, so Late runs on the second of them and never again.
            /// </summary>
            public new bool HasItems
            {
                get
                {
                    bool hasItems = base.HasItems;
                    if (!hasItems && ++emptyLooks == 2)
                    {
                        Late();
                    }
                    return hasItems;
                }
            }
        }

        private static void Within(Action wait)
        {
            // Runs the wait on a pool thread and fails the test if it has not returned within 30
            // seconds, so a hang shows as a failure instead of stopping the run.
            Assert.True(Task.Run(wait).Wait(TimeSpan.FromSeconds(30)), "timed out");
        }

        private IFileDownloadItem Item(string name)
        {
            return new FileDownloadItem(server.Url(name), name);
        }

        private static IDownloadStreamReceiver<IFileDownloadItem> ReceiverByName(IFileDownloadItem item, long length)
        {
            // Names starting with "ranged" get a range receiver of the given length with a 30000
            // buffer; every other name gets a plain stream receiver.
            return item.DestinationFileName.StartsWith("ranged")
                ? new HttpRemoteResourceDownloadStreamReceiver<IFileDownloadItem>(length, bufferSize: 30000)
                : new HttpStreamReceiver<IFileDownloadItem>();
        }

        [Fact]
        public void DownloadsTheQueueOneItemAtATime()
        {
            var names = new[] { "plain1.bin", "ranged1.bin", "plain2.bin", "ranged2.bin" };
            // Lengths depend on the name: plain1.bin has 10 characters, so it is 100000 + 10 *
            // 1000 = 110000 bytes. ranged1.bin is 111000, several times the 30000 buffer.
            var files = names.ToDictionary(name => name, name => server.WriteFile(name, 100000 + name.Length * 1000));
            var manager = new Manager(item => ReceiverByName(item, files[item.DestinationFileName].Length));
            foreach (var name in names)
            {
                Assert.True(manager.Enqueue(Item(name)));
            }
            // A second item with the same source URL is refused.
            Assert.False(manager.Enqueue(Item("plain1.bin")));

            Assert.True(manager.Start());
            Within(manager.WaitForEmptyQueue);
            Assert.True(manager.Stop());
            Within(manager.WaitForStop);
            Assert.False(manager.IsStarted);

            foreach (var name in names)
            {
                Assert.Equal(files[name], manager.Files[name].ToArray());
                // Each item is started, then finished, then removed with UserRequested false.
                Assert.Equal(new[] { name + " started", name + " finished", name + " removed False" }, manager.EventsOf(name));
                // Ranged items report 100 at the end, while plain ones raise a progress event
                // carrying null, as their receiver is given no length.
                Assert.Equal(name.StartsWith("ranged") ? 100 : (int?)null, manager.Progress[name]);
            }
            // Items start in the order they were queued.
            Assert.Equal(names, manager.Events.Where(line => line.EndsWith(" started")).Select(line => line.Split(' ')[0]));
            Assert.Contains("queue empty", manager.Events);
            // The manager's own tag reaches the logger set in the constructor.
            Assert.Contains(manager.Tag, manager.LogTags);
        }

        [Fact]
        public void AFailedItemRaisesErrorAndTheNextOneDownloads()
        {
            var bytes = server.WriteFile("after-missing.bin", 5000);
            // Every item gets length 10. Both missing files answer 404, and ranged-missing.bin
            // goes through the range receiver, so both receiver kinds are checked for errors.
            var manager = new Manager(item => ReceiverByName(item, 10));
            manager.Enqueue(Item("missing.bin"));
            manager.Enqueue(Item("ranged-missing.bin"));
            manager.Enqueue(Item("after-missing.bin"));

            manager.Start();
            Within(manager.WaitForEmptyQueue);
            manager.Stop();

            Assert.Equal(new[] { "missing.bin started", "missing.bin error", "missing.bin removed False" }, manager.EventsOf("missing.bin"));
            Assert.Equal(new[] { "ranged-missing.bin started", "ranged-missing.bin error", "ranged-missing.bin removed False" }, manager.EventsOf("ranged-missing.bin"));
            // A failed item does not stop the queue: the next one still downloads in full.
            Assert.Contains("after-missing.bin finished", manager.Events);
            Assert.Equal(bytes, manager.Files["after-missing.bin"].ToArray());
        }

        [Fact]
        public void RemoveFromQueueCancelsTheCurrentItemAndDropsAPendingOne()
        {
            server.WriteFile("current.bin", 5000);
            server.WriteFile("pending.bin", 5000);
            var reached = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var manager = new Manager(item => new HttpStreamReceiver<IFileDownloadItem>());
            // Holds the download thread inside the first chunk of current.bin, so the queue can be
            // changed while that item is in progress.
            manager.ChunkRead = item =>
            {
                reached.Set();
                release.Wait();
            };
            var current = Item("current.bin");
            var pending = Item("pending.bin");
            manager.Enqueue(current);
            manager.Enqueue(pending);

            manager.Start();
            Within(reached.Wait);
            Assert.True(manager.HasItemInQueue(current));
            // While current.bin is downloading, it stays first in the queue.
            Assert.Equal(new[] { current, pending }, manager.GetQueue());
            Assert.True(manager.RemoveFromQueue(pending));
            // The pending item is taken out before it starts, and the current one is cancelled;
            // release then lets the blocked chunk handler return.
            Assert.True(manager.RemoveFromQueue(current));
            release.Set();
            Within(manager.WaitForEmptyQueue);
            manager.Stop();

            Assert.Equal(new[] { "current.bin started", "current.bin cancelled", "current.bin removed True" }, manager.EventsOf("current.bin"));
            // pending.bin was never started, so its only event is the removal.
            Assert.Equal(new[] { "pending.bin removed True" }, manager.EventsOf("pending.bin"));
            Assert.False(manager.HasItemInQueue(current));
        }

        [Fact]
        public void AnItemEnqueuedAsTheLoopGoesIdleIsDownloaded()
        {
            var bytes = server.WriteFile("late.bin", 5000);
            var queue = new LateEnqueueQueue();
            var manager = new Manager(item => new HttpStreamReceiver<IFileDownloadItem>(), queue);
            // Late runs on the manager's loop thread, so this Enqueue lands while the loop is
            // deciding whether to go idle.
            queue.Late = () => manager.Enqueue(Item("late.bin"));

            manager.Start();
            // Polls for the late item's finish event, which is raised only if the loop picks up an
            // item queued during its last look.
            Within(() => SpinWait.SpinUntil(() => manager.Events.Contains("late.bin finished")));
            manager.Stop();

            Assert.Equal(bytes, manager.Files["late.bin"].ToArray());
        }

        [Fact]
        public void AReceiverAtItsEndFinishesWithoutReading()
        {
            // StartOffset equals ContentLength at 10, so there is nothing left to read.
            var manager = new Manager(item => new CompleteReceiver(10));
            manager.Enqueue(Item("complete.bin"));

            manager.Start();
            Within(manager.WaitForEmptyQueue);
            manager.Stop();

            Assert.Equal(new[] { "complete.bin started", "complete.bin finished", "complete.bin removed False" }, manager.EventsOf("complete.bin"));
            Assert.Equal(100, manager.Progress["complete.bin"]);
            // The item finished with progress 100 and no chunk handled, so no stream was ever
            // created.
            Assert.Empty(manager.Files);
        }
    }
}
