/*
 * Fetches calendar activities for the day view and reports them through a callback. BeginLoad
 * queues a local function that applies the first timeline's stored token to the shared credentials
 * when one is present. It then asks the importer for events in the requested local time range with
 * the global day start shift, orders them by end time and gives the same array to every requested
 * timeline. Success and failure each end in one callback call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader: IDayViewLoader
    {
        private readonly ITimelineEntityFactory m_TimelineEntityFactory;
        private readonly Office365Credentials m_Credentials;
        private readonly Office365CalendarService m_Office365CalendarService;
        private readonly IPE m_Ipe;
        private readonly GlobalAppSettings m_globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            m_TimelineEntityFactory = timelineEntityFactory;
            m_Credentials = credentials;
            m_Office365CalendarService = office365CalendarService;
            m_Ipe = ipe;
            m_globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The timestamps in the dictionary are not read; only its keys decide which timelines get
        /// a result.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            void Execute()
            {
                Dictionary<Timeline, DayViewLoadResult> result;
                try
                {
                    // One result serves every requested timeline, read with the first timeline's
                    // properties and stored token.
                    var timeline = (ExchangeCalendarTimeline) timelinesWithTimestamps.Keys.First();
                    // With no stored token the shared credentials are left as they are, so
                    // whatever was set earlier is used.
                    if (timeline.AccessToken != null)
                    {
                        m_Credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                    }

                    // ToArray materialises the list once, so every timeline in the result shares
                    // the same activity instances. The entity factories use the first timeline
                    // key.
                    Activity[] realActivities = ExchangeCalendarImporter.GetEvents(timeline,
                            () => m_TimelineEntityFactory.Create<Group>(timeline), 
                            () => m_TimelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime, toLocalTime, m_Office365CalendarService, m_Ipe.Decrypt,
                            m_globalAppSettings.GetSnapshot().GetDayStartShift())
                        .OrderBy(a => a.EndTime).ToArray();
                    result = timelinesWithTimestamps.Keys.ToDictionary(t => t, t =>
                        new DayViewLoadResult(realActivities, new Folder[0], null));
                }
                catch (Exception e)
                {
                    // On failure every requested timeline gets a null result alongside the
                    // exception. An empty request makes First throw, so it ends here with an empty
                    // dictionary.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t =>
                        (DayViewLoadResult) null), e);
                    // Returning here keeps the callback to one call per load.
                    return;
                }
                // This call sits outside the try, so an exception thrown by the callback itself is
                // not caught here or reported as a load failure.
                onLoadComplete(result, null);
            }
            // Execute holds all the work and both callback paths, and is handed to the queue
            // helper rather than run directly.
            ThreadHelper.QueueUserWorkItem(Execute);
        }
    }
}
