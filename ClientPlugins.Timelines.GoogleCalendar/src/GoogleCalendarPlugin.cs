/*
 * Registers the Google Calendar timeline with the host when the plugin is constructed. One
 * TimelineType object is shared by the timeline factory and the timeline registration, and every
 * other registration (entity factory, activity fetcher, source type, add-timeline view model
 * factory and day-view loader) is keyed by the same TimelineTypeName. The factory method builds
 * each timeline from that shared type.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// Both constants hold the same string, so the source type and the timeline type share one
    /// name.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    /// <summary>
    /// Registers the timeline type, its factories, the activity fetcher, the source type, the setup
    /// wizard and the day-view loader, all under TimelineTypeName.
    /// </summary>
    public GoogleCalendarPlugin(ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is a lambda, so the translation is looked up each time the name is
        // requested rather than fixed here.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayNameKey))
            .WithAllowMultipleInstances(true);

        // The lambda captures timelineType, so every timeline it builds uses the same instance
        // that is registered on the next line.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => CreateGoogleCalendarTimelineType(timelineType));
        timelineTypeRegistry.RegisterTimeline(timelineType);
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new());

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(TimelineTypeName, () => translator.GetTranslation(DisplayNameKey), 8)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
    }

    [TimelineType(
        name: TimelineTypeName,
        displayName: DisplayNameKey)]
    public GoogleCalendarTimeline CreateGoogleCalendarTimelineType(TimelineType timelineType)
    {
        // The last argument derives each timeline's display name from its type's default display
        // name.
        return new GoogleCalendarTimeline(
            timelineType,
            TimelineTypeName,
            DisplayNameKey,
            timeline => timeline.TimelineType.GetDefaultDisplayName());
    }
}
