using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public partial class CustomTitleFileWatcher
    {
        /// <summary>
        /// Raised for each write to the file. Nothing in this class raises it directly, and more
        /// than one event may arrive for a single save.
        /// </summary>
        public event EventHandler Changed;

        private readonly string _fileName;
        private FileSystemWatcher _watcher;
        public CustomTitleFileWatcher(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Calling Start again once the watcher exists does nothing. Errors, such as a missing
        /// directory, are logged, and the file is then not watched.
        /// </summary>
        public void Start()
        {
            try
            {
                if (_watcher == null)
                {
                    _watcher = new FileSystemWatcher
                    {
                        Path = Path.GetDirectoryName(_fileName),
                        Filter = Path.GetFileName(_fileName),
                        NotifyFilter = NotifyFilters.LastWrite,
                    };
                    _watcher.Changed += Watcher_Changed;
                    _watcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// The handler is detached before Dispose, so no events arrive after Stop.
        /// </summary>
        public void Stop()
        {
            if (_watcher != null)
            {
                _watcher.Changed -= Watcher_Changed;
                _watcher.Dispose();
                _watcher = null;
            }
        }
    }
}
