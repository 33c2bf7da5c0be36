using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Keeps the document last resolved for each process with the window title it was resolved
    /// for. A new title of the process clears its entry.
    /// </summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 3;

        private readonly Dictionary<string, (string windowTitle, DocumentInfo document)> documents = new Dictionary<string, (string, DocumentInfo)>();
        private int jumpListFileRetries;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            var key = GetKey(application);
            if (!documents.TryGetValue(key, out var cached))
                return null;
            if (cached.windowTitle == application.WindowTitle)
                return cached.document;
            documents.Remove(key);
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            documents[GetKey(application)] = (application.WindowTitle, documentInfo);
            jumpListFileRetries = 0;
        }

        /// <summary>
        /// Counts one more retry when asked to, and tells whether the retries since the last cached
        /// document are used up.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool countRetry)
        {
            if (countRetry)
                jumpListFileRetries++;
            return jumpListFileRetries >= MaxJumpListFileRetries;
        }

        private static string GetKey(ApplicationInfo application)
        {
            return application.ProcessName + ":" + application.ProcessId;
        }
    }
}
