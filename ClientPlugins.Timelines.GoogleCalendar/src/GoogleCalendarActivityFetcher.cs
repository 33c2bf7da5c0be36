/*
 * Supplies calendar activities for a timeline one day at a time, newest first. Enumerate walks the
 * days from endDate back to startDate. It turns each day into a start and end time using the
 * day-start shift from the app settings. It then asks GoogleCalendarImporter for that window's
 * events and yields them ordered by end time, latest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// This runs lazily, so reading the settings snapshot, the cast and every import happen only as
    /// the caller pulls items. If startDate is greater than endDate, the result is empty. For
    /// example, startDate 10 and endDate 12 query day 12, then 11, then 10.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();

        for (var date = endDate; date >= startDate; date--)
        {
            var googleCalendarTimeline = (GoogleCalendarTimeline) timeline;
            var fromDateTime = WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan) dayStartShift);
            var toDateTime = WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan) dayStartShift);

            // The factories are passed as delegates so that the importer creates each group and
            // activity bound to this timeline.
            var events = this.googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow, fromDateTime, toDateTime);
            foreach (var activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
