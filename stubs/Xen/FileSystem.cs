// Stand-in for CyreTro.Xen's file system: folders and files of the local application storage,
// backed by System.IO. The start hands in the directory that serves as local application storage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Xen
{
    public enum EFileSystemCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        OpenIfExists
    }

    public enum EFileSystemPresence
    {
        NotFound,
        FileExists,
        FolderExists
    }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<string> ReadAllTextAsync();
        Task WriteAllTextAsync(string aContents);
        Task DeleteAsync(CancellationToken aCancellationToken = default);
    }

    public interface IFolder
    {
        string Name { get; }
        string Path { get; }
        Task<EFileSystemPresence> CheckExistsAsync(string aName, CancellationToken aCancellationToken = default);
        Task<IFile> GetFileAsync(string aName, CancellationToken aCancellationToken = default);
        Task<IFolder> GetFolderAsync(string aName, CancellationToken aCancellationToken = default);
        Task<IEnumerable<IFile>> GetFilesAsync(CancellationToken aCancellationToken = default);
        Task<IFile> CreateFileAsync(string aName, EFileSystemCollisionOption aOption, CancellationToken aCancellationToken = default);
        Task<IFolder> CreateFolderAsync(string aName, EFileSystemCollisionOption aOption, CancellationToken aCancellationToken = default);
    }

    public interface IFileSystem
    {
        char DirectorySeparator { get; }
        string Combine(params string[] aPaths);
        Task<IFolder> CreateLocalApplicationStorage();
        Task<IFile> GetFileFromPathAsync(string aPath, CancellationToken aCancellationToken = default);
        Task<IFolder> GetFolderFromPathAsync(string aPath, CancellationToken aCancellationToken = default);
    }

    public interface IFolderWatcherManager
    {
        IDisposable RegisterFolderWatcher(string aPath, bool aRecursive, Action<string> aChanged);
    }

    public class FileSystem : IFileSystem
    {
        private readonly string iLocalStoragePath;

        public FileSystem(string aLocalStoragePath)
        {
            iLocalStoragePath = aLocalStoragePath;
        }

        public char DirectorySeparator { get { return System.IO.Path.DirectorySeparatorChar; } }

        public string Combine(params string[] aPaths)
        {
            return System.IO.Path.Combine(aPaths);
        }

        public Task<IFolder> CreateLocalApplicationStorage()
        {
            Directory.CreateDirectory(iLocalStoragePath);
            return Task.FromResult<IFolder>(new LocalFolder(iLocalStoragePath));
        }

        public Task<IFile> GetFileFromPathAsync(string aPath, CancellationToken aCancellationToken = default)
        {
            return Task.FromResult<IFile>(System.IO.File.Exists(aPath) ? new LocalFile(aPath) : null);
        }

        public Task<IFolder> GetFolderFromPathAsync(string aPath, CancellationToken aCancellationToken = default)
        {
            return Task.FromResult<IFolder>(Directory.Exists(aPath) ? new LocalFolder(aPath) : null);
        }
    }

    public class LocalFile : IFile
    {
        public LocalFile(string aPath)
        {
            Path = aPath;
        }

        public string Name { get { return System.IO.Path.GetFileName(Path); } }

        public string Path { get; }

        public Task<string> ReadAllTextAsync()
        {
            return System.IO.File.ReadAllTextAsync(Path);
        }

        public Task WriteAllTextAsync(string aContents)
        {
            return System.IO.File.WriteAllTextAsync(Path, aContents);
        }

        public Task DeleteAsync(CancellationToken aCancellationToken = default)
        {
            System.IO.File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public class LocalFolder : IFolder
    {
        public LocalFolder(string aPath)
        {
            Path = aPath;
        }

        public string Name { get { return System.IO.Path.GetFileName(Path); } }

        public string Path { get; }

        public Task<EFileSystemPresence> CheckExistsAsync(string aName, CancellationToken aCancellationToken = default)
        {
            var path = System.IO.Path.Combine(Path, aName);
            var presence = System.IO.File.Exists(path) ? EFileSystemPresence.FileExists : Directory.Exists(path) ? EFileSystemPresence.FolderExists : EFileSystemPresence.NotFound;
            return Task.FromResult(presence);
        }

        public Task<IFile> GetFileAsync(string aName, CancellationToken aCancellationToken = default)
        {
            var path = System.IO.Path.Combine(Path, aName);
            if (!System.IO.File.Exists(path))
            {
                throw new FileNotFoundException("File not found", path);
            }
            return Task.FromResult<IFile>(new LocalFile(path));
        }

        public Task<IFolder> GetFolderAsync(string aName, CancellationToken aCancellationToken = default)
        {
            var path = System.IO.Path.Combine(Path, aName);
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }
            return Task.FromResult<IFolder>(new LocalFolder(path));
        }

        public Task<IEnumerable<IFile>> GetFilesAsync(CancellationToken aCancellationToken = default)
        {
            return Task.FromResult<IEnumerable<IFile>>(Directory.GetFiles(Path).Select(f => new LocalFile(f)).ToList());
        }

        public Task<IFile> CreateFileAsync(string aName, EFileSystemCollisionOption aOption, CancellationToken aCancellationToken = default)
        {
            var path = Resolve(aName, aOption, System.IO.File.Exists);
            if (aOption == EFileSystemCollisionOption.ReplaceExisting || !System.IO.File.Exists(path))
            {
                System.IO.File.WriteAllText(path, string.Empty);
            }
            return Task.FromResult<IFile>(new LocalFile(path));
        }

        public Task<IFolder> CreateFolderAsync(string aName, EFileSystemCollisionOption aOption, CancellationToken aCancellationToken = default)
        {
            var path = Resolve(aName, aOption, Directory.Exists);
            if (aOption == EFileSystemCollisionOption.ReplaceExisting && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new LocalFolder(path));
        }

        // A unique name is "name (2).ext", "name (3).ext", ... as the first free one.
        private string Resolve(string aName, EFileSystemCollisionOption aOption, Func<string, bool> aExists)
        {
            var path = System.IO.Path.Combine(Path, aName);
            if (aOption != EFileSystemCollisionOption.GenerateUniqueName)
            {
                return path;
            }
            var stem = System.IO.Path.GetFileNameWithoutExtension(aName);
            var extension = System.IO.Path.GetExtension(aName);
            for (int i = 2; aExists(path); i++)
            {
                path = System.IO.Path.Combine(Path, string.Format("{0} ({1}){2}", stem, i, extension));
            }
            return path;
        }
    }
}
