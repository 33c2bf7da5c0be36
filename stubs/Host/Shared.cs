// Stand-in for the host's SDK: logging, settings, plug-in loading and shared helpers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message) => Console.Error.WriteLine("info: " + message);

        public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

        public static void WriteError(string message) => Console.Error.WriteLine("error: " + message);

        public static void WriteError(Exception exception) => WriteError(exception.Message);

        public static void WriteError(string message, Exception exception) => WriteError(message + " " + exception.Message);

        public static void WriteDebug(Exception exception) => Console.Error.WriteLine("debug: " + exception.Message);
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>Host settings; here each key is read from the environment variable of its name.</summary>
    public static class Config
    {
        public static T Get<T>(string key, T defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(key);
            return value == null ? defaultValue : SettingValue.Convert<T>(value);
        }
    }

    public static class AppSettingsHelper
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("dataDir");
    }

    internal static class SettingValue
    {
        public static T Convert<T>(string value) =>
            (T)System.Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
    }

    public class GlobalAppSettings(string dataDir)
    {
        private readonly ConcurrentDictionary<string, string> values = new() { ["dataDir"] = dataDir };
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, string>(values));

        public IDisposable SafeSubscribe<T>(Action<T> onChanged) where T : IGlobalAppSettingsSnapshot
        {
            Action<IGlobalAppSettingsSnapshot> subscriber = snapshot => onChanged((T)snapshot);
            lock (subscribers)
                subscribers.Add(subscriber);
            return new Subscription(() => { lock (subscribers) subscribers.Remove(subscriber); });
        }

        public void Set(string key, string value)
        {
            values[key] = value;
            var snapshot = GetSnapshot();
            Action<IGlobalAppSettingsSnapshot>[] current;
            lock (subscribers)
                current = subscribers.ToArray();
            foreach (var subscriber in current)
            {
                try
                {
                    subscriber(snapshot);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        private class Snapshot(Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? SettingValue.Convert<T>(value) : default;
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext(string spec, string contentDir, string assemblyDir)
    {
        public string Spec { get; } = spec;
        public string ContentDir { get; } = contentDir;
        public string AssemblyDir { get; } = assemblyDir;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, string[] values) =>
            values.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => (r << 16) | (g << 8) | b;

        /// <summary>Reads "#RRGGBB".</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber);

        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public class LruCache<TKey, TValue>(int? maxSize, TimeSpan? slidingExpiry)
    {
        private readonly Dictionary<TKey, Entry> entries = new();

        public TValue this[TKey key]
        {
            set
            {
                lock (entries)
                {
                    entries[key] = new Entry { Value = value, LastUsed = DateTime.UtcNow };
                    if (entries.Count > maxSize)
                        entries.Remove(entries.MinBy(e => e.Value.LastUsed).Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key is null)
                return default;
            lock (entries)
            {
                if (!entries.TryGetValue(key, out var entry))
                    return default;
                if (IsExpired(entry))
                {
                    entries.Remove(key);
                    return default;
                }
                entry.LastUsed = DateTime.UtcNow;
                return entry.Value;
            }
        }

        public void PurgeExpired()
        {
            lock (entries)
            {
                foreach (var key in entries.Where(e => IsExpired(e.Value)).Select(e => e.Key).ToArray())
                    entries.Remove(key);
            }
        }

        private bool IsExpired(Entry entry) => DateTime.UtcNow - entry.LastUsed > slidingExpiry;

        private class Entry
        {
            public TValue Value;
            public DateTime LastUsed;
        }
    }
}

namespace Finkit.ManicTime.Common.BrowserData
{
    public static class UriParserHelper
    {
        public static Uri TryParse(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class DocumentTypes
    {
        public const string Website = "Website";
        public const string Software = "Software";
    }
}
