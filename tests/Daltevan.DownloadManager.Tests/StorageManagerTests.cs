/*
 * Exercises the storage wrapper on a fresh folder under the temp path. It creates folders, then
 * writes, sizes, moves and reads a file, and deletes folders with and without recursion.
 */
using System.IO;
using Xunit;

namespace Daltevan.DownloadManager.Tests
{
    public class StorageManagerTests
    {
        private readonly StorageManager storage = new StorageManager();
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        [Fact]
        public void StoresMovesAndDeletesFiles()
        {
            var folder = Path.Combine(root, "sub");
            storage.CreateDirectory(folder);
            Assert.True(storage.DirectoryExists(folder));

            var file = Path.Combine(folder, "a.bin");
            using (var stream = storage.OpenFileWrite(file))
            {
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            Assert.True(storage.FileExists(file));
            Assert.Equal(3, storage.FileSize(file));

            var moved = Path.Combine(root, "b.bin");
            storage.MoveFile(file, moved);
            Assert.False(storage.FileExists(file));
            using (var stream = storage.OpenFileRead(moved))
            {
                Assert.Equal(1, stream.ReadByte());
            }
            // Any positive free-space figure for root passes.
            Assert.True(storage.GetFreeSpace(root) > 0);

            storage.DeleteDirectory(root, true);
            Assert.False(storage.DirectoryExists(root));
        }

        [Fact]
        public void DeleteDirectoryNotRecursiveKeepsAFolderThatIsNotEmpty()
        {
            storage.CreateDirectory(root);
            var file = Path.Combine(root, "a.bin");
            File.WriteAllBytes(file, new byte[] { 1 });

            // A non-recursive delete of a folder that still holds a file throws IOException and
            // leaves the file in place.
            Assert.Throws<IOException>(() => storage.DeleteDirectory(root, false));
            Assert.True(storage.FileExists(file));

            storage.DeleteFile(file);
            // Once the file is gone, the same call succeeds.
            storage.DeleteDirectory(root, false);
            Assert.False(storage.DirectoryExists(root));
        }
    }
}
