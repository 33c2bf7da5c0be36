/*
 * Raises Changed when one file path is changed, created, deleted or renamed, or when its parent
 * directory is renamed while it still holds the file. Two FileSystemWatcher instances work
 * together: one watches the file's own directory, filtered to the file name, and one watches the
 * grandparent directory for renames only. Nothing is watched until Start is called. Stop disposes
 * both watchers and can be called repeatedly. Start, Stop and the file-level handler share
 * lockObject, so a restart never races with an incoming file event.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object lockObject = new object();

        /// <summary>
        /// Starts as an empty delegate, so Invoke never meets a null handler list even when no one
        /// has subscribed.
        /// </summary>
        private EventHandler changed = delegate { };
        private FileSystemWatcher watcher;
        private FileSystemWatcher watcherParentDirectory;
        private readonly string fullFilePath;
        private readonly string fileName;
        private readonly string parentDirectoryFullPath;
        private readonly string grandparentDirectoryFullPath;

        public event EventHandler Changed
        {
            add { changed += value; }
            remove { changed -= value; }
        }

        /// <summary>
        /// The paths are split once here, for example "D:\Titles\custom.txt" gives parent
        /// "D:\Titles", file "custom.txt" and grandparent "D:\". For a path at a drive root, the
        /// grandparent is null and Start fails when it creates the second watcher.
        /// </summary>
        public CustomTitleFileWatcher(string path)
        {
            fullFilePath = path;
            parentDirectoryFullPath = Path.GetDirectoryName(path);
            fileName = Path.GetFileName(path);
            grandparentDirectoryFullPath = Path.GetDirectoryName(parentDirectoryFullPath);
        }

        public void Start()
        {
            lock (lockObject)
            {
                // Failures are logged rather than thrown, for example when a directory does not
                // exist, so callers of Start never see an exception.
                try
                {
                    // Stop watching (if were watching already)
                    Stop();

                    // Watch file
                    watcher = new FileSystemWatcher(parentDirectoryFullPath, fileName)
                    {
                        // Won't watch recursively
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true
                    };

                    // Watch file renaming
                    watcher.Renamed += watcher_Changed;
                    // Deleted and Created use the same handler, so removing or recreating the file
                    // counts as a change, just as an edit does.
                    watcher.Changed += watcher_Changed;
                    watcher.Deleted += watcher_Changed;
                    watcher.Created += watcher_Changed;

                    // Watch parent directory
                    watcherParentDirectory = new FileSystemWatcher(grandparentDirectoryFullPath)
                    {
                        // Won't watch recursively
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true
                    };

                    // Watch parent directory renaming
                    watcherParentDirectory.Renamed += watcherParentDirectory_Changed;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// Raising events is switched off before each watcher is disposed, and each field is set to
        /// null afterwards. The null checks make repeated calls harmless.
        /// </summary>
        public void Stop()
        {
            lock (lockObject)
            {
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;

                    watcher.Dispose();

                    watcher.Renamed -= watcher_Changed;
                    watcher.Changed -= watcher_Changed;
                    watcher.Deleted -= watcher_Changed;
                    watcher.Created -= watcher_Changed;

                    watcher = null;
                }

                if (watcherParentDirectory != null)
                {
                    watcherParentDirectory.EnableRaisingEvents = false;

                    watcherParentDirectory.Dispose();

                    watcherParentDirectory.Renamed -= watcherParentDirectory_Changed;

                    watcherParentDirectory = null;
                }
            }
        }

        /// <summary>
        /// This also handles Renamed, because RenamedEventArgs derives from FileSystemEventArgs.
        /// FullPath is then the new name, so renaming another file onto the watched name triggers a
        /// change.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs args)
        {
            lock (lockObject)
            {
                // Drops events that arrive after Stop has already cleared the field.
                if (watcher != null)
                {
                    // If file name remained the same
                    if (string.Compare(args.FullPath, fullFilePath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        OnCustomTitleFileChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Runs for renames in the grandparent directory. For example, if "D:\Titles" is renamed to
        /// "D:\Old", OldFullPath matches and the code checks for "D:\Old\custom.txt". This handler
        /// does not take lockObject.
        /// </summary>
        private void watcherParentDirectory_Changed(object sender, RenamedEventArgs args)
        {
            // If the directory was renamed away from or onto the watched one and still holds the file,
            // or the watched file itself was renamed
            if ((string.Compare(args.OldFullPath, parentDirectoryFullPath, StringComparison.OrdinalIgnoreCase) == 0 &&
                File.Exists(Path.Combine(args.FullPath, fileName))) ||
                (string.Compare(args.FullPath, parentDirectoryFullPath, StringComparison.OrdinalIgnoreCase) == 0 &&
                File.Exists(Path.Combine(args.FullPath, fileName))) ||
                string.Compare(args.OldFullPath, fullFilePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnCustomTitleFileChanged();
            }
        }

        private void OnCustomTitleFileChanged()
        {
            // Subscribers run synchronously on the watcher's callback thread. When this is called
            // from watcher_Changed, lockObject is still held, and a handler may still call Start
            // or Stop because the lock is reentrant.
            changed.Invoke(this, EventArgs.Empty);
        }
    }
}
