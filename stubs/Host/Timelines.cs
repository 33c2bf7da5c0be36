// Stand-in for the host's SDK: timelines, their registries, activities, groups and day helpers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string TimelineKey { get; set; }
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public long Timestamp { get; set; }

        /// <summary>A value read from a timeline file is JSON and is converted to the asked type.</summary>
        protected T GetPropertyValueOrDefault<T>(string name) =>
            !Properties.TryGetValue(name, out var value) ? default : value is JsonElement json ? json.Deserialize<T>() : (T)value;
    }

    public class TimelineType(string spec, string name, Func<string> getDisplayName)
    {
        public string Name { get; } = name;

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances) => this;

        public string GetDefaultDisplayName() => getDisplayName();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TimelineTypeAttribute(string name, string displayName) : Attribute
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        private static int lastGroupId;

        public int GroupId { get; } = Interlocked.Increment(ref lastGroupId);
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        None
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel);
    }

    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        public string Name { get; } = name;
        public Func<string> GetDisplayName { get; } = getDisplayName;

        public SourceType WithHelpTopic(string helpTopic) => this;

        public SourceType WithIcon32Path(string icon32Path) => this;

        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : Activity;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp = null)
    {
        public Activity[] Activities { get; } = activities.ToArray();
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves a timeline to the host's server; here the stored copy is the timeline itself.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    public static class DateTimeHelper
    {
        public static int FromUnshiftedDateTime(this DateTime time) => DateOnly.FromDateTime(time).DayNumber;
    }

    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string name) => name.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)) & 0xFFFFFF;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's stored-secret service.</summary>
    public interface IPE
    {
        string Decrypt(string text);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }

    /// <summary>Dates are day numbers; a day runs from its start plus the shift to its last tick.</summary>
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>
        /// In this stub the day start shift is always zero, whereas the host takes it from its
        /// day-start setting. So here a date's AsStartDateTime is midnight and its AsEndDateTime is
        /// the last tick before the next midnight.
        /// </summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => new(TimeSpan.Zero);

        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) =>
            AsStartDateTime(date + 1, dayStartShift).AddTicks(-1);

        public static int AsStartDate(this DateTime time, TimeSpan dayStartShift) => DateOnly.FromDateTime(time - dayStartShift).DayNumber;

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class ClockTimeHelper
    {
        public static DateTime ToClockLocalTime(this DateTime time) => time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionHelper
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            GetPluginDetailsDescription(displayName, description);
    }
}
