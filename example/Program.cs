/*
 * Downloads each command-line URL into a folder through a subclass of the generic download
 * manager. For each item, the subclass asks the server for the resource's length with a HEAD
 * request and returns a range receiver of that length. Every chunk read is then written into the
 * destination file at its offset, and progress, finish and error lines are printed. Main creates
 * the folder and queues one item per URL. It then starts the manager, waits for the queue to
 * empty, stops it and waits for the stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Daltevan.DownloadManager.Example
{
    /// <summary>
    /// Downloads each URL into the target folder, one at a time:
    /// dotnet run --project example -- &lt;target folder&gt; &lt;url&gt; [&lt;url&gt; ...]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The caller's part: finds each file's length with a HEAD request, fetches it in ranges and
        /// writes every chunk at its offset.
        /// </summary>
        private sealed class FolderDownloadManager : BaseFileDownloadManager<IFileDownloadItem>
        {
            /// <summary>
            /// Shared by every manager instance and used only for the HEAD requests.
            /// </summary>
            private static readonly HttpClient Client = new HttpClient();
            private readonly StorageManager storage = new StorageManager();

            public FolderDownloadManager()
                : base(new FileListQueueManager())
            {
            }

            protected override IDownloadStreamReceiver<IFileDownloadItem> OnDownloadStreamRequested(IFileDownloadItem downloadItem)
            {
                // Only the headers are needed, so the response is disposed as soon as the length
                // is read. EnsureSuccessStatusCode throws on a non-success status, and
                // ContentLength.Value throws when the server sends no length.
                using (var response = Client.Send(new HttpRequestMessage(HttpMethod.Head, downloadItem.SourceUri)))
                {
                    response.EnsureSuccessStatusCode();
                    return new HttpRemoteResourceDownloadStreamReceiver<IFileDownloadItem>(response.Content.Headers.ContentLength.Value);
                }
            }

            public override async Task OnStreamChunkRead(FileDownloadManagerItemChunkReadEventArgs e)
            {
                using (var file = storage.OpenFileWrite(e.DownloadItem.DestinationFileName))
                {
                    // Chunks carry their offset in the source, so a chunk read at offset 30000 is
                    // written from byte 30000 of the file.
                    file.Position = e.StreamOffset;
                    await file.WriteAsync(e.ChunkBuffer, 0, e.ChunkLength);
                }
            }

            protected override void OnItemDownloadProgress(DownloadManagerItemProgressEventArgs<IFileDownloadItem> e)
            {
                Console.WriteLine($"{e.DownloadItem.SourceUri}: {e.Progress}%");
            }

            protected override void OnItemDownloadFinished(DownloadManagerItemEventArgs<IFileDownloadItem> e)
            {
                Console.WriteLine($"{e.DownloadItem.SourceUri}: finished, saved as {e.DownloadItem.DestinationFileName}");
            }

            protected override void OnItemDownloadError(DownloadManagerItemErrorEventArgs<IFileDownloadItem> e)
            {
                Console.WriteLine($"{e.DownloadItem.SourceUri}: error: {e.Error.Message}");
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <target folder> <url> [<url> ...]");
                // Fewer than a folder and one URL gives exit code 2.
                return 2;
            }

            new StorageManager().CreateDirectory(args[0]);
            var manager = new FolderDownloadManager();
            foreach (var uri in args.Skip(1).Select(url => new Uri(url)))
            {
                // The file is named after the URL's last path segment, so a URL whose path is
                // /files/a.zip is saved as a.zip in the target folder.
                manager.Enqueue(new FileDownloadItem(uri, Path.Combine(args[0], uri.Segments.Last())));
            }

            // Stop comes only after WaitForEmptyQueue returns, so every queued URL is handled
            // first; WaitForStop is called last.
            manager.Start();
            manager.WaitForEmptyQueue();
            manager.Stop();
            manager.WaitForStop();
            return 0;
        }
    }
}
