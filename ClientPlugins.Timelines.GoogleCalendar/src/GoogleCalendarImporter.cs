/*
 * Turns Google Calendar events into ManicTime activities for one timeline and period. GetEvents
 * waits on the service's async fetch and handles each calendar event group it returns. For each
 * one it builds a group from the calendar's id, color and title, keeps the events that overlap the
 * period, and maps each kept event to an activity clipped to from..to. Groups and activities come
 * from caller-supplied factories, so the caller decides what instances are filled in.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService _googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        _googleCalendarService = googleCalendarService;
        _globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // Result blocks the calling thread until the fetch finishes, and a faulted task surfaces
        // here as an AggregateException.
        return _googleCalendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result
            .SelectMany(calendarEventGroup =>
            {
                // The day-start shift is read from a fresh settings snapshot for each calendar
                // group, and the overlap filter below uses it.
                DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                var group = createGroup();

                group.SourceId = calendarEventGroup.Id;
                group.Color = calendarEventGroup.Color;

                group.DisplayName = calendarEventGroup.Title;
                group.DisplayKey = group.DisplayName;

                // A timed event is kept when it overlaps the period: its unshifted start is at or
                // before the shifted start of to and its unshifted end is at or after the shifted
                // start of from. All-day events always pass.
                return calendarEventGroup
                    .CalendarEvents
                    .Where(c => c.IsAllDay ||
                                (c.StartTime.DateTime.FromUnshiftedDateTime() <= to.AsStartDate(dayStartShift) &&
                                 c.EndTime.DateTime.FromUnshiftedDateTime() >= from.AsStartDate(dayStartShift)))
                    .Select(e =>
                    {
                        var result = createActivity();

                        // The event id is prefixed with the group's GroupId, so equal event ids
                        // under groups with different GroupIds give distinct SourceIds.
                        result.SourceId = $"{group.GroupId}_{e.Id}";
                        // For example, Summary "Standup" with Location "Room 4" gives "Standup
                        // (Room 4)", while a null or empty location adds nothing.
                        result.DisplayName = e.Summary + (string.IsNullOrEmpty(e.Location)
                            ? ""
                            : " (" + e.Location + ")");
                        result.Group = group;
                        result.TooltipDescription = result.DisplayName.GetPluginTooltipDescription(e.Description);
                        result.DetailsDescription = result.DisplayName.GetPluginDetailsDescription(e.Description);

                        // All-day events cover the whole requested period and are marked inactive.
                        if (e.IsAllDay)
                        {
                            result.StartTime = from;
                            result.EndTime = to;
                            result.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped to the period. For example, an event from
                            // 08:00 to 10:00 with from 09:00 and to 17:00 becomes 09:00 to 10:00.
                            result.StartTime = from > e.StartTime.DateTime ? from : e.StartTime.DateTime;
                            result.EndTime = to < e.EndTime.DateTime ? to : e.EndTime.DateTime;
                        }

                        return result;
                    });
            })
            .ToArray();
    }
}
