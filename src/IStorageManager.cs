/*
 * File-system operations behind an interface: directories, files, moves, read and write streams,
 * and free space. StorageManager implements it over System.IO.
 */
using System.IO;

namespace Daltevan.DownloadManager
{
    public interface IStorageManager
    {
        void CreateDirectory(string path);

        void DeleteDirectory(string path, bool recursive);

        bool DirectoryExists(string path);

        void DeleteFile(string path);

        bool FileExists(string path);

        long FileSize(string path);

        void MoveFile(string srcPath, string destPath);

        Stream OpenFileRead(string path);

        Stream OpenFileWrite(string path);

        long GetFreeSpace(string path);
    }
}
