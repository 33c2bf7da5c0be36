/*
 * Turns a tracked application's window title into a document group name and document name, using
 * tab-separated rules read from a local and a common rules file. The rules are loaded lazily on
 * the first GetDocument call and kept until a watcher on the local file clears them. For each rule
 * whose process name matches, regexes on the title produce the names, either through a replacement
 * format or by taking the first non-empty capture group. Results are cached per application in
 * RecentFileCache, and when jump lists are enabled the name may become a recent file path. All
 * shared state is read and changed under syncRoot.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCachePerWindowTitle, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Reads the file with retries. A missing file leaves the text empty and gives no rules,
        /// and any exception is logged and also gives an empty array, so callers never get null.
        /// The columns are process name, title pattern, then an optional name pattern, group name
        /// format and name format.
        /// </summary>
        private static WindowRule[] GetRulesFromFile(string rulesFilePath) 
        {
            try
            {
                string text = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(rulesFilePath))
                        text = File.ReadAllText(rulesFilePath, System.Text.Encoding.UTF8);
                });

                // Lines end with CR, LF or both, whatever the platform. Lines starting with '#' and
                // lines with no tab after the first column are skipped, so cols[1] always exists.
                return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => !l.StartsWith("#") && l.IndexOfAny(new char[] { '\t' }) > 0)
                    .Select(t =>
                    {
                        // Example: "notepad\t(.*) - Notepad" splits into two columns, so
                        // GetRuleField returns null for all three optional fields.
                        string[] cols = t.Split('\t');
                        return new WindowRule()
                        {
                            ProcessName = cols[0].Trim(),
                            TitlePattern = cols[1].Trim(),
                            NamePattern = GetRuleField(cols, 2),
                            GroupNameFormat = GetRuleField(cols, 3),
                            NameFormat = GetRuleField(cols, 4)
                        };
                    })
                    .ToArray();
            }

            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return new WindowRule[0];
            }
        }

        /// <summary>
        /// Returns null both for a column past the end and for a blank column, and otherwise the
        /// trimmed text, so callers can test optional fields with a simple null check. Example:
        /// with cols ["a","b"," "], offset 2 trims to "" and returns null, and offset 3 is out of
        /// range and also returns null.
        /// </summary>
        internal static string GetRuleField(string[] cols, int offset)
        {
            if (cols.Length <= offset)
                return null;
            var col = cols[offset];
            var col2 = col == null ? null : col.Trim();
            if (col2 == null || string.IsNullOrEmpty(col2))
                return null;
            return col2;
        }

        /// <summary>
        /// One parsed rules line. A null NamePattern makes the document name equal the group name,
        /// and a null format makes GetDocument fall back to the first non-empty capture group.
        /// </summary>
        class WindowRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string NamePattern { get; set; }
            public string GroupNameFormat { get; set; }
            public string NameFormat { get; set; }
        }

        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;
        private CustomTitleFileWatcher localRulesFileWatcher;
        /// <summary>
        /// Stays null until localRulesFilePathProp is first read, and that first read also starts
        /// the watcher.
        /// </summary>
        private string localRulesFilePath;
        private string commonRulesFilePath;
        /// <summary>
        /// Null means the rules are read from disk again on the next access to customTitlesRules.
        /// TitleFileWatcherChanged resets it to null.
        /// </summary>
        private WindowRule[] _rulesFromFiles;

        private readonly object syncRoot = new object();

        /// <summary>
        /// Only stores its arguments. No file is read and no watcher is started until GetDocument
        /// first runs.
        /// </summary>
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.recentFileCache = new RecentFileCache();
        }

        /// <summary>
        /// Because the path is cached after the first read, the watcher is created once, on the
        /// first access.
        /// </summary>
        private string localRulesFilePathProp
        {
            get
            {
                if (localRulesFilePath == null)
                {
                    localRulesFilePath = GetLocalRulesFilePath();
                    WatchLocalRulesFileChanges();
                }
                return localRulesFilePath;
            }
        }

        private string commonRulesFilePathProp
        {
            get { return commonRulesFilePath ?? (commonRulesFilePath = GetCommonRulesFilePath()); }
        }

        private WindowRule[] customTitlesRules
        {
            // Local rules come before common ones, so for the same process they are tried first.
            get { return _rulesFromFiles ?? (_rulesFromFiles = GetRulesFromFile(localRulesFilePathProp).Union(GetRulesFromFile(commonRulesFilePathProp)).ToArray()); }
        }

        public string GetCommonRulesFilePath()
        {
            // Both rules files share this name and differ only by directory.
            return Path.Combine(commonRulesDir, "ManicTimeCustomApps.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, "ManicTimeCustomApps.txt");
        }

        /// <summary>
        /// Returns a cached result when there is one. Otherwise the first rule for the process,
        /// compared case-insensitively, that yields a non-empty group name decides the result. A
        /// rule whose format-based match fails is skipped, and so is one whose group name comes out
        /// empty. Returns null when no rule applies or when an exception occurs, which is logged.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            DocumentInfo result;
            lock (syncRoot)
            {
                try
                {
                    if (customTitlesRules != null)
                    {
                        // check if a value for this (application, title) pair is in cache 
                        var value = recentFileCache.GetOrClearFromCache(application);
                        if (value != null)
                        {
                            return value;
                        }

                        foreach (var rule in customTitlesRules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // lets read the document groupname
                            string documentGroupName;
                            if (rule.GroupNameFormat != null)
                            {
                                string res;
                                // Example: title "Report.docx - Word" with pattern "(.*) - Word"
                                // and format "$1" gives "Report.docx". If the pattern matches only
                                // part of the title, the unmatched text stays in the result.
                                if (!match(application.WindowTitle, rule.TitlePattern, rule.GroupNameFormat, out res))
                                    continue;
                                documentGroupName = res;
                            }
                            else
                            {
                                // Example: pattern "(a)?(b)" on the title "b" leaves group 1
                                // empty, so group 2 gives "b". With no match, the group name stays
                                // empty and the rule is passed over below.
                                var match2 = Regex.Match(application.WindowTitle, rule.TitlePattern);
                                documentGroupName = "";
                                if (match2.Success && match2.Groups.Count >= 2)
                                    for (var i = 1; i < match2.Groups.Count; i++)
                                    {
                                        var group = match2.Groups[i];
                                        documentGroupName = group.ToString().Trim();
                                        if (!string.IsNullOrEmpty(documentGroupName))
                                            break;
                                    }
                            }

                            // lets read the documentname
                            string documentName;
                            // Uses the same two ways as the group name, but against NamePattern.
                            // Without a NamePattern, the document name just copies the group name.
                            if (rule.NamePattern != null)
                            {
                                if (rule.NameFormat != null)
                                {
                                    string res;
                                    if (!match(application.WindowTitle, rule.NamePattern, rule.NameFormat, out res))
                                        continue;
                                    documentName = res;
                                }
                                else
                                {
                                    var match2 = Regex.Match(application.WindowTitle, rule.NamePattern);
                                    documentName = "";
                                    if (match2.Success && match2.Groups.Count >= 2)
                                        for (var i = 1; i < match2.Groups.Count; i++)
                                        {
                                            var group = match2.Groups[i];
                                            documentName = group.ToString().Trim();
                                            if (!string.IsNullOrEmpty(documentName))
                                                break;
                                        }
                                }
                            }
                            else
                                documentName = documentGroupName;

                            // if we have a groupname, we'll attempt to find a filepath from a jumplist
                            if (!string.IsNullOrEmpty(documentGroupName))
                            {
                                if (jumpListRecentFileRetriever.IsEnabled)
                                {
                                    // ProcessId is read with .Value. If it is null, this throws,
                                    // and the catch below logs it and returns null.
                                    var (filePath, exceeded) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId!.Value);
                                    // A recent file path found through the jump list replaces the
                                    // name taken from the title.
                                    var di = new DocumentInfo() { DocumentGroupName = documentGroupName, DocumentName = filePath ?? documentName, DocumentType = "CustomTitle" };
                                    // cache the name only once the retries are exceeded; without a file path, only if the cache's own retries are exceeded too
                                    if (exceeded)
                                    {
                                        if (filePath != null || recentFileCache.CheckJumpListFileRetryExceeded(true))
                                            recentFileCache.Cache(application, di);
                                    }
                                    // When the result is not cached, the next call for this window
                                    // runs the rules again and asks the jump list again.
                                    return di;
                                }

                                // With jump lists disabled, the result is cached right away.
                                var documentInfo = new DocumentInfo() { DocumentGroupName = documentGroupName, DocumentName = documentName, DocumentType = "CustomTitle" };
                                recentFileCache.Cache(application, documentInfo);
                                return documentInfo;
                            }
                        }
                    }

                    result = null;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts matches through the evaluator, and m.Result expands substitutions such as $1 in
        /// the format. With no match, it returns false and result is the unchanged title. Note that
        /// result is the whole title with each match replaced, not just the expanded format.
        /// </summary>
        private bool match(string titleToMatch, string rule, string matchReplacePattern, out string result)
        {
            var count = 0;
            result = Regex.Replace(titleToMatch, rule, m =>
            {
                count++;
                return m.Result(matchReplacePattern);
            });
            return count > 0;
        }

        /// <summary>
        /// Takes the lock so that stopping the watcher cannot interleave with a GetDocument call
        /// creating it.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                // ends the filewatcher for the rules file
                DisposeCurrent();
            }
        }

        private void WatchLocalRulesFileChanges()
        {
            try
            {
                // Unsubscribes and stops any earlier watcher before the field is replaced. If
                // creation fails, the error is logged, and the rules still load but are not
                // reloaded when the file changes.
                DisposeCurrent();

                localRulesFileWatcher = new CustomTitleFileWatcher(localRulesFilePath);
                localRulesFileWatcher.Changed += TitleFileWatcherChanged;
                localRulesFileWatcher.Start();
            }

            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Setting the field to null makes repeated calls, such as a second Dispose, do nothing.
        /// </summary>
        private void DisposeCurrent()
        {
            if (localRulesFileWatcher != null)
            {
                localRulesFileWatcher.Changed -= TitleFileWatcherChanged;
                localRulesFileWatcher.Stop();
                localRulesFileWatcher = null;
            }
        }

        // invalidate cached rules if rules file has changed
        private void TitleFileWatcherChanged(object sender, EventArgs e)
        {
            // The lock keeps this from clearing the rules while GetDocument is iterating them.
            // Only the rules are dropped, and entries already in recentFileCache are left as they
            // are.
            lock (syncRoot)
            {
                // reloads the rules on next getDocument-call
                _rulesFromFiles = null;
            }
        }
    }
}
