/*
 * Yields Outlook calendar events for a range of day numbers, newest day first, by asking
 * OutlookCalendarImporter for one day at a time. Each day's window is built from the day number
 * and the user's day start shift. Each day's events are sorted by descending end time before they
 * are yielded, so the whole sequence runs from latest to earliest. Because this is an iterator,
 * nothing is read until the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once, on the first MoveNext, and reused for every day so all day
            // windows agree.
            DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walks backwards, so startDate 3 and endDate 5 visit days 5, 4 and 3. If startDate
            // exceeds endDate, nothing is yielded.
            for (var loopDate = endDate; loopDate >= startDate; loopDate--)
            {
                var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;

                // The factories create groups and activities bound to this timeline, and the same
                // shift is passed so the importer can place events within the shifted day.
                Activity[] events = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                    () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline), 
                    () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    loopDate.AsStartDateTime((TimeSpan) dayStartShift), 
                    loopDate.AsEndDateTime((TimeSpan) dayStartShift), 
                    (TimeSpan) dayStartShift);

                foreach (Activity outlookCalendarEvent in events.OrderByDescending(a => a.EndTime))
                {
                    yield return outlookCalendarEvent;
                }
            }
        }
    }
}
