/*
 * Fetches calendars, their items and the time zone setting through DataAccessApi, first making
 * sure the shared access token has at least ten minutes left. Each public method runs RefreshToken
 * and then passes globCredentials.AccessToken to the data access calls, so the credentials object
 * is shared state that the authentication calls are expected to update. When a timeline is passed
 * and a refresh took place, the new token data is copied onto that timeline and saved, so the
 * stored timeline matches the refreshed credentials.
 */
using System.Linq;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication authentication;

    private readonly Office365Credentials globCredentials;

    private readonly TimelinesMessageClient timelinesMessageClient;

    private readonly DataAccessApi dataAccessApi;

    public Office365CalendarService(Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        this.globCredentials = globCredentials;
        this.authentication = authentication;
        this.timelinesMessageClient = timelinesMessageClient;
        this.dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// The token is refreshed once, before any calendar is read, and not again between calendars.
    /// Each calendar's items are fully collected into an array before that calendar is yielded.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to,
        ExchangeCalendarTimeline? timeline = null) 
    {
        await RefreshToken(timeline).ConfigureAwait(false);

        var calendars = await dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);

        var selectedCalendars = timeline?.SelectedCalendars;
        // With no selection, or an empty one, only default calendars are used. Otherwise calendars
        // are matched by Id, and selected Ids that match no calendar are ignored.
        var selectedCalendarsData =
            selectedCalendars.IsNullOrEmpty() ? 
                calendars.Where(calendar => calendar.IsDefault).ToList()
                : calendars.Where(calendar => selectedCalendars!.Contains(calendar.Id)).ToList();
        
        foreach (var calendar in selectedCalendarsData)
        {
            var calendarItems = await GetItemsForCalendar(calendar.Id!, from, to)
                .ToArrayAsync();
            
            yield return new CalendarWithItems(calendar, calendarItems);
        }

        async IAsyncEnumerable<CalendarItem> GetItemsForCalendar(string calendarId, DateTime start, DateTime end)
        {
            await foreach (var calendarItem in dataAccessApi.GetCalendarItemsForCalendar(globCredentials.AccessToken,
                                   calendarId,
                                   start, end)
                               .ConfigureAwait(false))
            {
                yield return calendarItem;
            }
        }
    }
    
    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshToken(timeline).ConfigureAwait(false);
        
        return await dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);
    }

    /// <summary>
    /// No timeline is passed, so a refresh here updates only the shared credentials and saves
    /// nothing. Every item starts unchecked.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var result = await GetCalendars().ConfigureAwait(false);
        
        return result
            .Select(a => new Office365CalendarViewModelItem
            {
                Id = a.Id!,
                Name = a.Name!,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(string.IsNullOrEmpty(a.Color)
                    ? Office365DefaultCalendarColor.Get()
                    : ColorHelper.ToArgb(a.Color)),
            })
            .ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshToken(timeline).ConfigureAwait(false);
        return await dataAccessApi.GetCalendarTimeZoneSetting(globCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task RefreshToken(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        var validUntil = globCredentials.ValidUntilUtc;
        // A token that expires within ten minutes counts as expired. For example, with
        // ValidUntilUtc at 12:05 and the current time 12:00, it is refreshed.
        if (validUntil < DateTime.UtcNow.Add(TimeSpan.FromMinutes(10)))
        {
            // Without a serialized token cache, a silent refresh has nothing to start from, so a
            // full authentication runs instead.
            if (globCredentials.SerializedTokenCache == null)
            {
                await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            if (timeline is not null)
            {
                UpdateTimeline(timeline);
            }
        }
    }

    private void UpdateTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
        // Each element of the token cache is cast to int before it is stored on the timeline.
        timeline.SerializedTokenCache = globCredentials.SerializedTokenCache!.Select(x => (int)x).ToArray();
        timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat!;
        // Blocks until the save returns. The server timestamp is then copied back so the local
        // timeline carries the saved version's timestamp.
        Timeline? timelineFromServer = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        timeline.Timestamp = timelineFromServer.Timestamp;
    }
}
