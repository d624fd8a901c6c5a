/*
 * Keeps items as one serialized text file each, in a folder under local application storage, with
 * each file named from the item's Id plus a fixed extension. The constructor opens or creates that
 * folder and, when given a watcher manager, raises Changed on every watcher notification. Create,
 * Update and Delete each validate the item, derive its path with MakePath, and block until the
 * file system's async calls finish. Load reads back every file that matches, settles files that
 * share an Id by rewriting one of them through FixFilename, and returns the items sorted by
 * Position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ohLog;

using CyreTro.Os.App;
using CyreTro.Xen;

namespace telreRen
{
    /// <summary>
    /// Provides ordered file storage
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class OrderedFileStorageProvider<T> : IOrderedStorageProvider<T>
        where T : IOrderedStorageItem
    {
        private readonly IFileSystem iFileSystem;
        private readonly IFolder iDirectory;
        private readonly string iFileExtension;
        private readonly ILog iLog;
        private readonly ISerializer<T, string> iSerializer;
        private readonly IDisposable iFolderWatcher;
        private readonly Func<T, T> iCreateNew;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aFileSystem"></param>
        /// <param name="aDirectory"></param>
        /// <param name="aLog"></param>
        /// <param name="aFolderWatcherManager"></param>
        /// <param name="aSerializer"></param>
        /// <param name="aFileExtension"></param>
        /// <param name="aCreateNew"></param>
        public OrderedFileStorageProvider(
            IFileSystem aFileSystem,
            string aDirectory,
            ILog aLog,
            IFolderWatcherManager aFolderWatcherManager,
            ISerializer<T, string> aSerializer,
            string aFileExtension,
            Func<T, T> aCreateNew)
        {
            iFileSystem = aFileSystem;
            // These calls block until the async folder calls finish, so constructing the provider
            // waits on file system access; OpenIfExists reuses a folder of that name if it is
            // already there.
            IFolder localStorageRoot = Task.Run(() => iFileSystem.CreateLocalApplicationStorage()).Result;
            iDirectory = Task.Run(() => localStorageRoot.CreateFolderAsync(aDirectory, EFileSystemCollisionOption.OpenIfExists)).Result;

            iLog = aLog;
            iSerializer = aSerializer;
            iFileExtension = aFileExtension;
            iCreateNew = aCreateNew;
            if (aFolderWatcherManager != null)
            {
                iFolderWatcher = aFolderWatcherManager.RegisterFolderWatcher(iDirectory.Path, true,
                    aDir =>
                    {
                        // Handlers get EventArgs.Empty, so the only way to learn what changed is
                        // to call Load again.
                        if (Changed != null)
                        {
                            Changed(this, EventArgs.Empty);
                        }
                    });
            }
        }

        #region IOrderedStorageProvider<T> Members

        /// <summary>
        /// Event for item changed
        /// </summary>
        public event EventHandler<EventArgs> Changed;

        /// <summary>
        /// Load items from storage
        /// </summary>
        /// <param name="aCancellationToken"></param>
        /// <returns></returns>
        public IEnumerable<T> Load(CancellationToken aCancellationToken)
        {
            try
            {
                IList<T> items = new List<T>();

                if (!aCancellationToken.IsCancellationRequested)
                {
                    // Only names ending in iFileExtension are read, so any other files in the
                    // folder are ignored.
                    IEnumerable<IFile> files = Task.Run(() => iDirectory.GetFilesAsync(aCancellationToken)).Result.Where(f => f.Name.EndsWith(iFileExtension));

                    // Maps each loaded Id to the file it came from, so that a later file with the
                    // same Id can find the earlier one's path.
                    var paths = new Dictionary<string, string>();
                    foreach (IFile file in files)
                    {
                        // A cancellation stops the scan but still returns the items read so far,
                        // sorted.
                        if (aCancellationToken.IsCancellationRequested) break;

                        try
                        {
                            var path = file.Path;
                            string json = Task.Run(() => file.ReadAllTextAsync()).Result;
                            T item = iSerializer.Deserialize(json);

                            // A file whose text deserializes to null, or to an item with no Id, is
                            // logged and skipped; the rest of the load goes on.
                            if (item == null || item.Id == null)
                            {
                                iLog.Write($"OrderedFileStorage: Invalid json, ignoring: {file.Path}");
                                continue;
                            }

                            if (!items.Any(p => p.Id == item.Id))
                            {
                                items.Add(item);
                            }
                            else
                            {
                                T existing = items.Single(p => p.Id == item.Id);
                                string epath = paths[existing.Id];

                                // When two files hold the same Id, the file stored under
                                // MakePath's name for that Id keeps it, and the other item is
                                // rewritten through FixFilename. For example, if "a" plus the
                                // extension and some other file both hold Id "a", the other file
                                // is the one passed to FixFilename.
                                if (path == MakePath(item))
                                {
                                    // item is the new file, write existing to new file and then update data
                                    var old = FixFilename(existing, epath);
                                    items.Remove(existing);
                                    items.Add(old);
                                }
                                else
                                {
                                    // existing is new file, fix item
                                    item = FixFilename(item, path);
                                    path = MakePath(item);
                                }
                                items.Add(item);
                            }
                            // Records where this Id now lives, so that a further file with the
                            // same Id is compared against it.
                            paths[item.Id] = path;
                        }
                        catch (Exception ex)
                        {
                            // Errors raised after cancellation are not logged; either way, that
                            // file is skipped and the loop goes on.
                            if (!aCancellationToken.IsCancellationRequested)
                            {
                                iLog.Write($"OrderedFileStorage: Error Loading item from {file.Path}, {ex}");
                            }
                        }
                    }
                }

                // OrderBy is stable, so items with equal Position keep the order in which their
                // files were read.
                return items.OrderBy(p => p.Position);
            }
            catch (Exception ex)
            {
                if (!aCancellationToken.IsCancellationRequested)
                {
                    iLog.Write($"OrderedFileStorage: Error Loading item from {iDirectory}, {ex}");
                }
                // Failures outside the per-file try, such as listing the folder, are logged and
                // then reach the caller.
                throw;
            }
        }

        /// <summary>
        /// Writes a copy of aItem, made by iCreateNew, through Create and asserts the copy's Id
        /// differs, so it gets a different file name. It then deletes aExistingFile and returns the
        /// copy, which takes aItem's place in the loaded list.
        /// </summary>
        private T FixFilename(T aItem, string aExistingFile)
        {
            T item = iCreateNew(aItem);
            Do.Assert(item.Id != aItem.Id);

            Create(item);
            Task.Run(() => { iFileSystem.GetFileFromPathAsync(aExistingFile).Result.DeleteAsync().Wait(); }).Wait();

            return item;
        }
        
        /// <summary>
        /// Create an item in storage
        /// </summary>
        /// <param name="aItem"></param>
        public void Create(T aItem)
        {
            Validate(aItem);

            string path = MakePath(aItem);

            IFile file = Task.Run(() => iFileSystem.GetFileFromPathAsync(path)).Result;

            // Relies on GetFileFromPathAsync returning null for a missing file; if a file for this
            // Id already exists, Create throws instead of overwriting it.
            if (file != null)
            {
                throw new ItemAlreadyExistsException<T>(aItem);
            }

            // Only the last path segment is passed, because CreateFileAsync creates the file
            // inside iDirectory.
            var filename = path.Split(iFileSystem.DirectorySeparator).Last();
            file = Task.Run(() => iDirectory.CreateFileAsync(filename, EFileSystemCollisionOption.ReplaceExisting)).Result;

            Task.Run(() => file.WriteAllTextAsync(iSerializer.Serialize(aItem))).Wait();
        }

        /// <summary>
        /// Update an item in storage
        /// </summary>
        /// <param name="aItem"></param>
        public void Update(T aItem)
        {
            Validate(aItem);

            string path = MakePath(aItem);

            IFile file = Task.Run(() => iFileSystem.GetFileFromPathAsync(path)).Result;
            // Update never creates a file: an item with no file throws, and an existing file is
            // replaced with the whole new serialized text.
            if (file == null)
            {
                throw new ItemNotFoundException<T>(aItem);
            }

            Task.Run(() => file.WriteAllTextAsync(iSerializer.Serialize(aItem))).Wait();
        }

        /// <summary>
        /// Delete an item from storage
        /// </summary>
        /// <param name="aItem"></param>
        public void Delete(T aItem)
        {
            Validate(aItem);

            string path = MakePath(aItem);            

            IFile file = Task.Run(() => iFileSystem.GetFileFromPathAsync(path)).Result;
            if (file == null)
            {
                throw new ItemNotFoundException<T>(aItem);
            }

            Task.Run(() => file.DeleteAsync()).Wait();
        }

        #endregion

        private void Validate(T aItem)
        {
            if (aItem == null)
            {
                throw new ItemNullException<T>();
            }

            // An empty Id is rejected as well as null, because it would give a file name made of
            // the extension alone.
            if (String.IsNullOrEmpty(aItem.Id))
            {
                throw new InvalidItemException<T>(aItem);
            }
        }

        private string MakePath(T aItem)
        {
            // For Id "x1" and extension ".dpl2" this gives the file name "x1.dpl2" inside the
            // storage folder.
            string filename = string.Format("{0}{1}", aItem.Id, iFileExtension);
            return iFileSystem.Combine(iDirectory.Path, filename);
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            // Only the watcher is released; without a watcher manager there is nothing to dispose.
            if (iFolderWatcher != null)
            {
                iFolderWatcher.Dispose();
            }
        }
    }
}
