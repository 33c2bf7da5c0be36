/*
 * Registers the Outlook calendar timeline with the host when the container constructs this
 * [Plugin] class. The container supplies the registries, together with the fetcher and loader
 * singletons that the plug-in's configurator adds.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// A timeline file's type must match this key, because the host looks up the timeline
        /// factory, the fetcher and the loader by it.
        /// </summary>
        public const string TimelineTypeName = "ClientPlugins/OutlookCalendar";

        /// <summary>
        /// Registers the timeline type, its factories, the activity fetcher and the day-view loader,
        /// all under one type name.
        /// </summary>
        public OutlookCalendarPlugin(ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is passed as a delegate rather than a fixed string.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation("Outlook calendar"));

            // Each created timeline gets empty type and generic type names and takes its default
            // display name from the timeline type.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, "", "", timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Entities of this timeline are SingleGroupActivity objects.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new());

            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        }
    }
}
