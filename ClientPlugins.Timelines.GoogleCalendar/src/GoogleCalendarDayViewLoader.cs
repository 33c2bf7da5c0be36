/*
 * Loads calendar events for the day view on a background thread and reports each timeline's result
 * separately through onLoadComplete. BeginLoad returns at once. For each timeline, it fetches the
 * events between fromLocalTime and toLocalTime from GoogleCalendarImporter. It hands back a
 * one-entry dictionary holding those events, an empty folder list and a null third value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Folders;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(delegate
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The try around each timeline lets a failing calendar report its exception
                    // with a null result, while the remaining timelines still load and report on
                    // their own.
                    try
                    {
                        onLoadComplete(new[] {timeline}.ToDictionary(t => t, t =>
                        {
                            var googleCalendarTimeline = (GoogleCalendarTimeline) t;
                            var events = this.googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow, fromLocalTime, toLocalTime);
                            return new DayViewLoadResult(events, new Folder[0], null);
                        }), null);
                    }
                    catch (Exception ex)
                    {
                        onLoadComplete(new[] {timeline}.ToDictionary(t => t, t => (DayViewLoadResult) null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // This is reached when an error escapes the per-timeline handling, and then every
                // timeline is reported with a null result and the same exception.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult) null), ex);
            }
        });
    }
}
