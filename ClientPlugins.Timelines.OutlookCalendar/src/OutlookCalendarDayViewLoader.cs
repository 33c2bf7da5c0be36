/*
 * Loads Outlook calendar events for the day view on a background work item, so BeginLoad returns
 * at once. Each timeline is cast to OutlookCalendarTimeline and its events for the requested local
 * time window are fetched. Each result is reported through onLoadComplete on its own, as a
 * one-entry dictionary, so the caller receives results timeline by timeline. A failure for one
 * timeline is logged and reported as a null result with the exception, and the remaining timelines
 * still load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // onLoadComplete is invoked from the queued work item, not from BeginLoad itself.
            ThreadHelper.QueueUserWorkItem(DoLoad);

            void DoLoad()
            {
                try
                {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
                            // On success the exception argument is null. The folder list is always
                            // empty because only events are produced. The day start shift is
                            // re-read from the settings snapshot for each timeline.
                            onLoadComplete(new List<Timeline> {timeline}
                                .ToDictionary(
                                    a => a,
                                    a => new DayViewLoadResult(
                                        OutlookCalendarImporter.GetEvents(
                                            outlookCalendarTimeline.OutlookCalendars,
                                            outlookCalendarTimeline.UseCategories,
                                            () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                            () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                            fromLocalTime,
                                            toLocalTime,
                                            (TimeSpan) globalAppSettings.GetSnapshot().GetDayStartShift()),
                                        Array.Empty<Folder>())),
                                null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // This per-timeline catch keeps one bad timeline, such as one that is
                            // not an OutlookCalendarTimeline, from stopping the loop over the
                            // others.
                            onLoadComplete(new List<Timeline> {timeline}
                                .ToDictionary(a => a, _ => (DayViewLoadResult) null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures that escape the per-timeline handler. It reports every
                    // requested timeline with a null result and the same exception.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult) null),
                        ex);
                }
            }
        }
    }
}
