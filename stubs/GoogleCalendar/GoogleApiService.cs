// Stand-in for the Google calendar library of the host's maker. Google's calendar server can't be had:
// the account's colours, calendars and events are read from the JSON file that the host setting
// google_calendar_file names, and only for a signed-in credential:
// { "colors": { "<colorId>": { "background": "#RRGGBB" } },
//   "calendars": [ { "id", "summary", "description", "colorId", "events": [ { "id", "summary", "location",
//     "description", "isAllDay", "startTime", "endTime" } ] } ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

public static class GoogleApiService
{
    /// <summary>The events of the chosen calendars that overlap from..to, one group per calendar with its colour.</summary>
    public static Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> colors) =>
        Task.FromResult(GetAccount(service).Calendars
            .Where(c => calendarIds.Contains(c.Id))
            .Select(c => new CalendarEventGroup
            {
                Id = c.Id,
                Title = c.Summary,
                Color = ColorHelper.ToRgb(colors[c.ColorId].Background),
                CalendarEvents = c.Events.Where(e => e.StartTime.DateTime < to && e.EndTime.DateTime > from).ToArray()
            })
            .ToArray());

    public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        var account = GetAccount(service);
        return Task.FromResult(new CalendarList
        {
            Items = account.Calendars.Select(c => new CalendarListEntry
            {
                Id = c.Id,
                Summary = c.Summary,
                Description = c.Description,
                BackgroundColor = account.Colors[c.ColorId].Background
            }).ToList()
        });
    }

    public static Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
        Task.FromResult<IDictionary<string, ColorDefinition>>(GetAccount(service).Colors);

    private static Account GetAccount(CalendarService service)
    {
        if (service.HttpClientInitializer is not UserCredential { Token: not null })
            throw new UnauthorizedAccessException("Not signed in.");
        return JsonSerializer.Deserialize<Account>(File.ReadAllText(Config.Get("google_calendar_file", "")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    private class Account
    {
        public Dictionary<string, ColorDefinition> Colors { get; set; }
        public List<StoredCalendar> Calendars { get; set; }
    }

    private class StoredCalendar
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string ColorId { get; set; }
        public List<CalendarEvent> Events { get; set; }
    }
}

public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
