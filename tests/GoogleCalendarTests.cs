/*
 * Exercises the Google Calendar plugin through a TestHost, with a JSON account file named by an
 * environment variable and a stored token file in the plugin's data folder. Timelines are written
 * with a chosen key: the key signed-in matches the token file's suffix, and not-signed-in has no
 * file, which drives the sign-in failures. Tests compare printed activities and dayview lines,
 * check the wizard's error path, and read source ids straight from the registered fetcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Xunit;

namespace Plugins.Tests;

public class GoogleCalendarTests : IDisposable
{
    /// <summary>
    /// Each calendar's colorId picks its background from the colors table. The id e1 appears in
    /// both the work and home calendars, and the other calendar is never chosen, so its event must
    /// not show.
    /// </summary>
    private const string Account = """
        { "colors": { "1": { "background": "#AC725E" }, "2": { "background": "#0B8043" } },
          "calendars": [
            { "id": "work", "summary": "Work", "colorId": "1", "events": [
              { "id": "e1", "summary": "Standup", "location": "Room 4", "startTime": "2026-12-01T09:00:00+00:00", "endTime": "2026-12-01T09:30:00+00:00" },
              { "id": "w2", "summary": "Deploy", "startTime": "2026-12-01T22:00:00+00:00", "endTime": "2026-12-02T01:00:00+00:00" },
              { "id": "w3", "summary": "Review", "startTime": "2026-12-03T14:00:00+00:00", "endTime": "2026-12-03T15:00:00+00:00" } ] },
            { "id": "home", "summary": "Home", "colorId": "2", "events": [
              { "id": "e1", "summary": "Holiday", "isAllDay": true, "startTime": "2026-12-02T00:00:00+00:00", "endTime": "2026-12-03T00:00:00+00:00" } ] },
            { "id": "other", "summary": "Other", "colorId": "1", "events": [
              { "id": "o1", "summary": "Hidden", "startTime": "2026-12-02T10:00:00+00:00", "endTime": "2026-12-02T11:00:00+00:00" } ] } ] }
        """;

    private readonly TestHost host = new();

    public GoogleCalendarTests()
    {
        var account = Path.Combine(host.DataDir, "account.json");
        File.WriteAllText(account, Account);
        Environment.SetEnvironmentVariable("google_calendar_file", account);
        // The file name ends with the key of the signed-in timeline. The issue time and expiry
        // make a token whose refresh_token the plugin can use.
        File.WriteAllText(Path.Combine(host.DataDir, "plugins", "ClientPlugins.Timelines.GoogleCalendar", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-signed-in"),
            """{ "access_token": "token", "token_type": "Bearer", "expires_in": 3599, "refresh_token": "refresh", "IssuedUtc": "2026-12-01T10:00:00Z" }""");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("google_calendar_file", null);
        host.Dispose();
    }

    private string Timeline(string key)
    {
        var file = Path.Combine(host.DataDir, key + ".json");
        // Every timeline stores the work and home calendars under the property keyed 14917; test
        // 229 shows that loading this gives CalendarsToShow.
        File.WriteAllText(file, $$"""{ "type": "{{GoogleCalendarPlugin.TimelineTypeName}}", "key": "{{key}}", "properties": { "14917": [ "work", "home" ] } }""");
        return file;
    }

    [Fact]
    public void TimelineTypeIsRegisteredAndItsTimelineKeepsTheChosenCalendars()
    {
        Assert.Contains(host.Host.Services.TimelineTypes, t => t.Name == GoogleCalendarPlugin.TimelineTypeName);
        Assert.Contains(host.Host.Services.SourceTypes, s => s.Name == GoogleCalendarPlugin.TimelineTypeName);
        Assert.Contains(GoogleCalendarPlugin.TimelineTypeName, host.Host.Services.Wizards);
        var timeline = (GoogleCalendarTimeline)host.Host.Services.Create(GoogleCalendarPlugin.TimelineTypeName, "");

        // A created timeline must keep values set through its properties, as well as lists read
        // from a file.
        timeline.CalendarsToShow = new[] { "work" };
        timeline.GroupColor = 7;

        Assert.Equal(new[] { "work" }, timeline.CalendarsToShow);
        Assert.Equal(7, timeline.GroupColor);
        Assert.Equal(new[] { "work", "home" }, ((GoogleCalendarTimeline)host.Host.LoadTimeline(Timeline("signed-in"))).CalendarsToShow);
    }

    [Fact]
    public void ActivitiesOfTheChosenCalendarsNewestDayFirst()
    {
        // Offsets are +00:00, so times print unchanged. Days come newest first, and Deploy, 22:00
        // to 01:00, is split at midnight into two lines.
        Assert.Equal("""
            2026-12-03 14:00 - 2026-12-03 15:00 | Work #AC725E | Review | active
            2026-12-02 00:00 - 2026-12-02 23:59 | Home #0B8043 | Holiday | inactive
            2026-12-02 00:00 - 2026-12-02 01:00 | Work #AC725E | Deploy | active
            2026-12-01 22:00 - 2026-12-01 23:59 | Work #AC725E | Deploy | active
            2026-12-01 09:00 - 2026-12-01 09:30 | Work #AC725E | Standup (Room 4) | active
            """.ReplaceLineEndings(), host.Run($"activities {Timeline("signed-in")} 2026-12-01 2026-12-03"));
    }

    [Fact]
    public void DayViewGivesTheEventsThatOverlapItsDays()
    {
        // For a single day, Deploy is clipped to start at midnight. When both days are asked for,
        // it stays one 22:00 to 01:00 line.
        Assert.Equal("""
            2026-12-02 00:00 - 2026-12-02 01:00 | Work #AC725E | Deploy | active
            2026-12-02 00:00 - 2026-12-02 23:59 | Home #0B8043 | Holiday | inactive
            """.ReplaceLineEndings(), host.Run($"dayview {Timeline("signed-in")} 2026-12-02 2026-12-02"));
        Assert.Equal("""
            2026-12-01 09:00 - 2026-12-01 09:30 | Work #AC725E | Standup (Room 4) | active
            2026-12-01 22:00 - 2026-12-02 01:00 | Work #AC725E | Deploy | active
            2026-12-01 00:00 - 2026-12-02 23:59 | Home #0B8043 | Holiday | inactive
            """.ReplaceLineEndings(), host.Run($"dayview {Timeline("signed-in")} 2026-12-01 2026-12-02"));
    }

    [Fact]
    public void TimelineWithoutStoredTokenFailsAtSignIn()
    {
        // The not-signed-in key has no stored token file, so the run fails.
        Assert.StartsWith("dayview error: ", host.Run($"dayview {Timeline("not-signed-in")} 2026-12-02 2026-12-02"));
    }

    [Fact]
    public void WizardEditingATimelineWhoseCalendarsFailToLoadShowsTheError()
    {
        var wizard = host.Host.Container.Resolve<AddGoogleCalendarTimelineViewModel>();
        wizard.State.EditedTimeline = host.Host.LoadTimeline(Timeline("not-signed-in"));

        // Calendars load in the background, so the test polls up to five seconds for Error instead
        // of checking it at once.
        wizard.OnViewLoaded(false);

        Assert.True(SpinWait.SpinUntil(() => wizard.Error != null, 5000));
        Assert.False(wizard.ConnectionSuccessful);
    }

    [Fact]
    public void SameEventIdInTwoCalendarsGetsTwoSourceIds()
    {
        var timeline = host.Host.LoadTimeline(Timeline("signed-in"));
        // DayNumber gives the fetcher's day index, and the range day to day plus one covers the
        // Standup e1 on the first day and the Holiday e1 on the second.
        var day = new DateOnly(2026, 12, 1).DayNumber;

        var sourceIds = host.Host.Services.Fetchers[GoogleCalendarPlugin.TimelineTypeName]
            .Enumerate(timeline, day, day + 1, null, DefaultNodeBehavior.None)
            .Where(a => a.SourceId.EndsWith("_e1")).Select(a => a.SourceId).ToArray();

        // Two distinct ids for the shared event id show that the calendar is part of each source
        // id.
        Assert.Equal(2, sourceIds.Distinct().Count());
    }
}
