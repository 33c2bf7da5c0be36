/*
 * Registers the calendar timeline with the host when the plugin is constructed. The constructor
 * receives the translator, the registries, the day-view loader, the wizard factory and the
 * fetcher, and ties each of them to one timeline type name. One timeline type object is built
 * first and is captured by the timeline factory before being registered. Display names and
 * descriptions are passed as translator callbacks, so the translated text is fetched when it is
 * asked for, not at registration.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// Translation key, not display text.
        /// </summary>
        private const string ExchangeCalendarDisplayName = "ManicTime.Plugin.ExchangeCalendar.Name";

        /// <summary>
        /// Registers the timeline type, its factories, the activity fetcher, the source type, the
        /// setup wizard and the day-view loader, all under one type name. The fetcher and the
        /// loader are looked up by that name, so all registrations must use the same constant.
        /// </summary>
        public ExchangeCalendarPlugin(ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so a user can add several calendar timelines of this
            // type, each sharing this one type object.
            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => translator.GetTranslation(ExchangeCalendarDisplayName))
                .WithAllowMultipleInstances(true);

            // The last argument computes a timeline's name from the type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(timelineType, "",
                    "RecommendedAppWin10TileSquare32",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each entity on this timeline is created as a SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new());

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
            // Here the English text itself is passed as the translation key, unlike the constant
            // key used for the timeline type's name.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation("Exchange calendar"),
                        ValueTables.GetInt(7))
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("ClientPlugins/Icons/exchange48.ico")
                    .WithGetDescription(() => translator.GetTranslation("When you start import from a selected secondary calendar, the timeline name and colors will be updated with the secondary calendar name. Secondary calendars are either shared with you or owned by you, grouped under Other Calendars.")));
            // The wizard is registered as a factory delegate rather than a built view model, so
            // the registry can create one when needed.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
        }
    }
}
