/*
 * Reads a user's Google Calendar data with read-only access for a timeline. Each public call
 * authorizes through the OAuth broker using the timeline key as the user id, then builds a fresh
 * CalendarService and hands it to GoogleApiService. Event queries first load the color palette
 * once and cache it in CalendarColors, then reuse it. Calendar list entries are turned into
 * unchecked wizard items with a WPF brush.
 */
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    private readonly FileDataStore _fileDataStore;
    private readonly string _clientSecret = "YOUR_CLIENT_SECRET";
    private readonly string _clientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
    public IDictionary<string, ColorDefinition> CalendarColors { get; set; }
    public GoogleCalendarService(string keyPath)
    {
        // The true flag makes keyPath a full folder path rather than one relative to the AppData
        // folder, so tokens are stored exactly where the caller points.
        _fileDataStore = new FileDataStore(keyPath, true);
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var secrets = new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret
            };
            var scopes = new[] { CalendarService.Scope.CalendarReadonly };

            // Because timelineKey is the user id, each timeline keeps its own stored token; a key
            // with no token triggers the browser consent flow.
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                secrets,
                scopes,
                timelineKey,
                cancellationToken,
                _fileDataStore).ConfigureAwait(false);
        }
        catch (ArgumentException)
        { throw new Exception("You may face an error \"could not fetch the calendar events , error \"force close \" after accepting then googlecalendar permissions"); }
    }

    public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to,
        string[] calendarIds)
    {
        // The palette is fetched only on the first call; later calls reuse it until CalendarColors
        // is set again from outside.
        if (CalendarColors == null)
        {
            await GetColorsAsync(timelineKey);
        }
        var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
        return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
        var calendarList = await GoogleApiService.GetCalendarListAsync(service);
        // Every entry starts unchecked, so the user must pick calendars explicitly.
        return calendarList.Items.Select(ToCalendarListItem).ToArray();
    }

    private async Task GetColorsAsync(string timelineKey)
    {
        var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
        CalendarColors = await GoogleApiService.GetColorsAsync(service);
    }

    private async Task<CalendarService> GetCalendarService(string timelineKey)
    {
        // Authorization here cannot be cancelled, since CancellationToken.None is passed.
        var userCredential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
        // Create Google Calendar API service.
        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = userCredential,
            ApplicationName = "ManicTime Client Calendar Extension"
        });
    }

    /// <summary>
    /// Splits a packed ARGB int into channels, so 0xFF336699 gives A 255, R 0x33, G 0x66 and B
    /// 0x99.
    /// </summary>
    private Color ToMediaColor(int argb)
    {
        var color = System.Drawing.Color.FromArgb(argb);
        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    private GoogleCalendarListItem ToCalendarListItem(CalendarListEntry googleCalendarListEntry)
    {
        return new GoogleCalendarListItem
        {
            IsChecked = false,
            Summary = googleCalendarListEntry.Summary,
            Id = googleCalendarListEntry.Id,
            Description = googleCalendarListEntry.Description,
            BackgroundColor = new SolidColorBrush(ToMediaColor(googleCalendarListEntry.BackgroundColor.ToArgb()))
        };
    }

}
