using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    /// <summary>
    /// These literals must stay equal to TimelineTypeName and DisplayNameKey, because attribute
    /// arguments need constants and the type is registered under this name.
    /// </summary>
    [TimelineType(
        name: "ManicTime/GoogleCalendar",
        displayName: "ManicTime.Plugin.GoogleCalendar.Name")]
    public GoogleCalendarTimeline CreateGoogleCalendarTimelineType(TimelineType timelineType)
    {
        string groupName = "ManicTime/GoogleCalendar";
        string groupDisplayName = "ManicTime.Plugin.GoogleCalendar.Name";
        return new GoogleCalendarTimeline(
            timelineType,
            groupName,
            groupDisplayName,
            timeline => timeline.TimelineType.GetDefaultDisplayName());
    }
}
