namespace Daltevan.DownloadManager
{
    /// <summary>
    /// event that's fired, when a chunk of a stream (i.e. a http stream) has been read.
    /// </summary>
    public class FileDownloadManagerItemChunkReadEventArgs : DownloadManagerItemEventArgs<IFileDownloadItem>
    {
        /// <summary>
        /// the global start offset of the stream
        /// </summary>
        public long StreamOffset { get; private set; }

        /// <summary>
        /// Only the first ChunkLength bytes of ChunkBuffer are valid. The buffer is overwritten on
        /// the next read.
        /// </summary>
        public int ChunkLength { get; private set; }

        public byte[] ChunkBuffer { get; private set; }

        public FileDownloadManagerItemChunkReadEventArgs(IFileDownloadItem downloadItem, long streamOffset, int chunkLength, byte[] chunkBuffer) : base(downloadItem)
        {
            StreamOffset = streamOffset;
            ChunkLength = chunkLength;
            ChunkBuffer = chunkBuffer;
        }
    }
}
