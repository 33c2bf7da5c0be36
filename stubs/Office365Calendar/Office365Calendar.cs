// Stand-in for the Office 365 calendar library of the host's maker. The calendar server can't be had:
// the calendars and events are read from the JSON file that the host setting office365_calendar_file
// names, one account per access token:
// { "<access token>": { "timeZone": "...", "calendars": [ { "id", "name", "color", "isDefault", "items": [...] } ] } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        public Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            Task.FromResult(GetAccount(accessToken).Calendars.ToArray<Office365CalendarData>());

        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime start, DateTime end)
        {
            await Task.Yield();
            var calendar = GetAccount(accessToken).Calendars.Single(c => c.Id == calendarId);
            foreach (var item in calendar.Items.Where(i => ToLocal(i.Start) < end && ToLocal(i.End) > start))
                yield return item;
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Task.FromResult(new Office365TimeZone { TimeZone = GetAccount(accessToken).TimeZone });

        private static DateTime ToLocal(DateTimeTimeZone time) => CalendarItemService.ToTimeZone(time, TimeZoneInfo.Local);

        private static Account GetAccount(string accessToken)
        {
            var accounts = JsonSerializer.Deserialize<Dictionary<string, Account>>(
                File.ReadAllText(Config.Get("office365_calendar_file", "")), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return accessToken != null && accounts.TryGetValue(accessToken, out var account)
                ? account
                : throw new UnauthorizedAccessException("The access token is not valid.");
        }

        private class Account
        {
            public string TimeZone { get; set; }
            public List<StoredCalendar> Calendars { get; set; }
        }

        private class StoredCalendar : Office365CalendarData
        {
            public CalendarItem[] Items { get; set; }
        }
    }

    public static class CalendarItemService
    {
        /// <summary>The item's times in the given time zone, clipped to from..to; null when it lies outside.</summary>
        public static ActivityTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = ToTimeZone(item.Start, timeZone);
            var end = ToTimeZone(item.End, timeZone);
            if (end <= from || start >= to)
                return null;
            return new ActivityTimes(start < from ? from : start, end > to ? to : end);
        }

        internal static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
                TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone), timeZone);
    }

    public record ActivityTimes(DateTime StartTime, DateTime EndTime);
}

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool IsDefault { get; set; }
    }

    public class CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
    {
        public Office365CalendarData CalendarData { get; } = calendarData;
        public CalendarItem[] Items { get; } = items;
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}
