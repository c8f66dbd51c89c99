/*
 * Implements IStorageManager directly on System.IO's File, Directory, DirectoryInfo, FileInfo and
 * DriveInfo, adding little beyond the recursive directory walk and the drive lookup for free
 * space.
 */
using System.IO;

namespace Daltevan.DownloadManager
{
    public class StorageManager : IStorageManager
    {
        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void DeleteDirectory(string path, bool recursive)
        {
            var info = new DirectoryInfo(path);
            if (recursive)
            {
                foreach (var subDir in info.EnumerateDirectories())
                {
                    // Deletes subfolders first; the Delete below then removes the files left.
                    DeleteDirectory(subDir.FullName, true);
                }
            }
            // With recursive set to false, this throws IOException when the directory still holds
            // files or subfolders.
            info.Delete(recursive);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public long FileSize(string path)
        {
            var info = new FileInfo(path);
            return info.Length;
        }

        public void MoveFile(string srcPath, string destPath)
        {
            File.Move(srcPath, destPath);
        }

        public Stream OpenFileRead(string path)
        {
            return File.OpenRead(path);
        }

        public Stream OpenFileWrite(string path)
        {
            // File.OpenWrite opens an existing file without truncating it, so writing fewer bytes
            // leaves the old tail in place.
            return File.OpenWrite(path);
        }

        public long GetFreeSpace(string path)
        {
            // The first character of the full path is used as the drive name, so C:\data\file
            // resolves to drive C.
            var info = new DriveInfo(new DirectoryInfo(path).FullName.Substring(0, 1));
            return info.AvailableFreeSpace;
        }     
    }
}
