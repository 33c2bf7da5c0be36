/*
 * Turns calendar events into activities for one requested range, taken either from a legacy
 * web-service calendar or from Office 365 calendars. GetEvents picks the source from the
 * timeline's stored properties, fetches events for a window widened by a day on each side, and
 * passes them to one of two converters. Each converter drops events that don't belong to the
 * range, builds a display name from subject, location and categories, assigns a group and sets
 * start and end times. All-day events become inactive activities covering the whole range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // A stored user name and calendar name select the legacy path, and they take precedence
        // over an access token.
        if (timeline.Properties.TryGetValue("UserName", out var userName) &&
            timeline.Properties.TryGetValue("CalendarName", out var calendarName))
        {
            // The window is widened by one day on each side, and the converter filters the events
            // back down to the range. The user name passes through decryptPassword before the
            // call.
            var events = ExchangeCalendarService.GetCalendarItems((string)calendarName, decryptPassword((string)userName), from.AddDays(-1), to.AddDays(1));
            return GetActivitiesFromCalendarItemTypes(getNewActivity, getNewGroup, events.ToArray(), from, to, dayStartShift);
        }
        if (timeline.AccessToken != null)
        {
            // The items query starts before the timezone request blocks on .Result, so both
            // requests can be in flight at once. Both waits block the calling thread.
            var calendarsWithItemsAsync = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();
            var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;
            var calendarsWithItems = calendarsWithItemsAsync.Result;
            // With no selected calendars, every item goes into the single default group instead of
            // a group per calendar.
            return GetActivitiesFromCalendarsWithItems(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, timezoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // This is reached when neither the legacy properties nor an access token are present.
        throw new Exception("Missing timeline user name, Exchange calendar name or access token from timeline properties");
    }

    /// <summary>
    /// Converts Office 365 calendars into activities, with one group per calendar unless
    /// onlyMainGroup is set. The timezone id comes from the service's setting and must be known to
    /// the system, or FindSystemTimeZoneById throws.
    /// </summary>
    private static Activity[] GetActivitiesFromCalendarsWithItems(Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarWithItems[] eventsToImport,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone timezoneSettings,
        bool onlyMainGroup)
    {
        List<Activity> activities = new();
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSettings.TimeZone);
        foreach (var eventToImport in eventsToImport)
        {
            // A new group object is built for each calendar even in main-group mode. Those copies
            // carry identical source ids.
            var group = onlyMainGroup ? getNewGroup().ConfigureMainCalendarGroup() : getNewGroup().ConfigureNewCalendarGroup(eventToImport.CalendarData.Name, eventToImport.CalendarData.Color);

            var items = eventToImport.Items;
            for (var i = 0; i < items.Length; i++)
            {
                var calendarItem = items[i];

                // An all-day item is kept only when its start equals the shifted range start. This
                // drops a neighbouring day's all-day event that the widened window fetched.
                if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                    continue;
                var activityTimes = CalendarItemService.GetTimes(calendarItem, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                // A null from GetTimes means a timed item has no part in the range. All-day items
                // pass regardless, because their times come from the range itself.
                if (!calendarItem.IsAllDay && activityTimes == null)
                    continue;
                var activity = getNewActivity();
                activity.SourceId = calendarItem.Id;
                // Example: subject Standup, location Room 1 and categories Work and Daily give
                // "Standup (Room 1) [Work, Daily]". An empty location or an empty category list
                // adds nothing.
                activity.DisplayName = $"{calendarItem.Subject}{(string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" ({calendarItem.Location.DisplayName})")}{(calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? $" [{string.Join(", ", calendarItem.Categories)}]" : "")}";
                if (calendarItem.IsAllDay)
                {
                    // All-day events span the whole requested range and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = activityTimes.StartTime;
                    activity.EndTime = activityTimes.EndTime;
                }

                activity.Group = group;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarItem.Subject);
                activity.TooltipDescription =  activity.DisplayName.GetPluginTooltipDescription(calendarItem.Subject);
                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }   
    
    /// <summary>
    /// This is the default group for all items. It is keyed and named by the source type name and
    /// uses the fixed colour RGB 102,102,200.
    /// </summary>
    private static Group ConfigureMainCalendarGroup(this Group group)
    {
        group.SourceId = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        group.DisplayName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(102, 102, 200);
        return group;
    }

    /// <summary>
    /// Groups are keyed by calendar name, so two calendars with the same name share a source id. A
    /// null colour falls back to the default colour.
    /// </summary>
    private static Group ConfigureNewCalendarGroup(this Group group, string name, string? color)
    {
        group.SourceId = name;
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        group.Color = color != null
            ? ColorHelper.ToRgb(color)
            : ColorHelper.RgbValuesToColor(102, 102, 200);
        return group;
    }

    /// <summary>
    /// Converts legacy web-service items into activities, all in one group set up the same way as
    /// the main calendar group.
    /// </summary>
    private static Activity[] GetActivitiesFromCalendarItemTypes(Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        Exchange365WS.CalendarItemType[] eventsToImport,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        List<Activity> activities = new();
        var group = getNewGroup();
        group.Color = ColorHelper.RgbValuesToColor(102, 102, 200);
        group.DisplayName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        group.SourceId = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        group.DisplayKey = group.DisplayName;

        for (var i = 0; i < eventsToImport.Length; i++)
        {
            var eventToImport = eventsToImport[i];
            // This all-day check compares against the shifted range start, while the timed check
            // below uses the unshifted from and to.
            if (eventToImport.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != eventToImport.Start.ToClockLocalTime())
                continue;
            // A timed event of a neighbouring day, fetched because of the widened window, is skipped.
            if (!eventToImport.IsAllDayEvent && (eventToImport.End.ToClockLocalTime() <= from || eventToImport.Start.ToClockLocalTime() >= to))
                continue;

            var activity = getNewActivity();
            activity.SourceId = eventToImport.ItemId.Id;
            activity.DisplayName = eventToImport.Subject + (string.IsNullOrEmpty(eventToImport.Location) ? "" : $" ({eventToImport.Location})") +
                                   (eventToImport.Categories == null || eventToImport.Categories.Length == 0
                                       ? ""
                                       : $" [{string.Join(", ", eventToImport.Categories)}]");
            var title = eventToImport.Subject;

            if (eventToImport.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Times are clipped to the range. For example, an event from 23:00 the previous
                // day to 01:00, with from at midnight, becomes 00:00 to 01:00.
                activity.StartTime = from > eventToImport.Start.ToClockLocalTime() ? from : eventToImport.Start.ToClockLocalTime();
                activity.EndTime = to < eventToImport.End.ToClockLocalTime() ? to : eventToImport.End.ToClockLocalTime();
            }

            activity.Group = group;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(title);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(title);
            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
