using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Looks a document's full path up in the current user's automatic jump lists, newest entry
    /// first. Each jump list is loaded again only when its file time changes, and dropped once its
    /// file is gone.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private const int MaxLookups = 3;

        private readonly string jumpListDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        private readonly Dictionary<(int, string), int> failedLookups = new Dictionary<(int, string), int>();
        private readonly object syncRoot = new object();

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Gives the newest jump-list path whose file name is the document group name. exceeded is
        /// true once a path is found, or when this process has looked the name up in vain
        /// MaxLookups times; until then the caller retries on later calls.
        /// </summary>
        public (string filePath, bool exceeded) GetRecentFilePathDocument(string documentGroupName, int processId)
        {
            lock (syncRoot)
            {
                var filePath = LoadJumpLists()
                    .SelectMany(j => j.AutomaticDestination.DestListEntries)
                    .OrderByDescending(e => e.LastModified)
                    .Select(e => e.Path)
                    .FirstOrDefault(p => string.Equals(Path.GetFileName(p), documentGroupName, StringComparison.OrdinalIgnoreCase));
                var key = (processId, documentGroupName);
                if (filePath != null)
                {
                    failedLookups.Remove(key);
                    return (filePath, true);
                }
                failedLookups.TryGetValue(key, out var count);
                failedLookups[key] = ++count;
                return (null, count >= MaxLookups);
            }
        }

        private IEnumerable<AutomaticDestinationWithTimestamp> LoadJumpLists()
        {
            if (!Directory.Exists(jumpListDir))
                return Enumerable.Empty<AutomaticDestinationWithTimestamp>();
            var files = Directory.GetFiles(jumpListDir, "*.automaticDestinations-ms");
            foreach (var gone in jumpLists.Keys.Except(files).ToList())
                jumpLists.Remove(gone);
            foreach (var file in files)
            {
                var fileTime = File.GetLastWriteTimeUtc(file);
                if (!jumpLists.TryGetValue(file, out var loaded) || loaded.Timestamp != fileTime)
                    jumpLists[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), fileTime);
            }
            return jumpLists.Values;
        }
    }
}
