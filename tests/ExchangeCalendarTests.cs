/*
 * Drives the Exchange calendar plugin end to end through a TestHost. A JSON account file, named by
 * an environment variable, stands in for the token-based calendar source, and a local HTTP
 * listener stands in for the legacy web-service endpoint. Each test writes a timeline file into
 * the host's data directory, runs an activities or dayview command on it and compares the printed
 * lines.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using Xunit;

namespace Plugins.Tests;

public class ExchangeCalendarTests : IDisposable
{
    /// <summary>
    /// Two accounts keyed by access token. The first uses the Berlin zone and has a default
    /// calendar with a plain, a midnight-crossing and an all-day item, a colourless calendar with
    /// an empty location, and a calendar no test selects. The second is in UTC, so it shows whether
    /// a run reads only its own token's account.
    /// </summary>
    private const string Account = """
        { "tok-a": { "timeZone": "Europe/Berlin", "calendars": [
            { "id": "c1", "name": "Work", "color": "#FF8800", "isDefault": true, "items": [
              { "id": "e1", "subject": "Standup", "location": { "displayName": "Room 4" }, "categories": [ "Team", "Daily" ],
                "start": { "dateTime": "2026-12-01T08:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-12-01T08:30:00", "timeZone": "UTC" } },
              { "id": "e2", "subject": "Late",
                "start": { "dateTime": "2026-12-01T22:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-12-02T02:00:00", "timeZone": "UTC" } },
              { "id": "e3", "subject": "Holiday", "isAllDay": true,
                "start": { "dateTime": "2026-12-02T00:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-12-03T00:00:00", "timeZone": "UTC" } } ] },
            { "id": "c2", "name": "Private", "items": [
              { "id": "p1", "subject": "Dentist", "location": { "displayName": "" },
                "start": { "dateTime": "2026-12-02T10:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-12-02T11:00:00", "timeZone": "UTC" } } ] },
            { "id": "c3", "name": "Other", "items": [
              { "id": "o1", "subject": "Hidden",
                "start": { "dateTime": "2026-12-02T10:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-12-02T11:00:00", "timeZone": "UTC" } } ] } ] },
          "tok-b": { "timeZone": "UTC", "calendars": [
            { "id": "b1", "name": "B", "isDefault": true, "items": [
              { "id": "x1", "subject": "Other account",
                "start": { "dateTime": "2026-12-01T10:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-12-01T11:00:00", "timeZone": "UTC" } } ] } ] } }
        """;

    /// <summary>
    /// Times shift from UTC to Berlin, one hour ahead in winter: Standup at 08:00 prints as 09:00,
    /// and Late, 22:00 to 02:00, becomes 23:00 to 23:59 plus 00:00 to 03:00. The all-day item keeps
    /// its day and is inactive, the colourless calendar gets #6666C8 and an empty location adds no
    /// parentheses.
    /// </summary>
    private const string Selected = """
        2026-12-01 09:00 - 2026-12-01 09:30 | Work #FF8800 | Standup (Room 4) [Team, Daily] | active
        2026-12-01 23:00 - 2026-12-01 23:59 | Work #FF8800 | Late | active
        2026-12-02 00:00 - 2026-12-02 03:00 | Work #FF8800 | Late | active
        2026-12-02 11:00 - 2026-12-02 12:00 | Private #6666C8 | Dentist | active
        2026-12-02 00:00 - 2026-12-02 23:59 | Work #FF8800 | Holiday | inactive
        """;

    private readonly TestHost host;

    public ExchangeCalendarTests()
    {
        host = new TestHost();
        // The host is built first because the account file is written into its data directory
        // before any run reads the variable.
        Environment.SetEnvironmentVariable("office365_calendar_file", Write("account.json", Account));
    }

    public void Dispose()
    {
        // These variables are process-wide, so they are cleared to keep the next test class from
        // inheriting this account or the legacy endpoint.
        Environment.SetEnvironmentVariable("office365_calendar_file", null);
        Environment.SetEnvironmentVariable("exchange_ews_url", null);
        host.Dispose();
    }

    private string Write(string name, string text)
    {
        var file = Path.Combine(host.DataDir, name);
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>
    /// Each call gets a fresh GUID file name, so timelines never share a file. The properties text
    /// goes in raw, so an empty string yields a timeline with no properties.
    /// </summary>
    private string Timeline(string properties) =>
        Write(Guid.NewGuid() + ".json", $$"""{ "type": "{{ExchangeCalendarLoaderPluginConstants.TimelineTypeName}}", "key": "k", "properties": { {{properties}} } }""");

    /// <summary>
    /// The default expiry lies far ahead so the token counts as valid. Extra text in more must
    /// begin with a comma because it follows SerializedTokenCache.
    /// </summary>
    private string TokenTimeline(string token, string validUntil = "2099-01-01T00:00:00Z", string more = "") =>
        Timeline($$"""  "AccessToken": "{{token}}", "ValidUntilUtc": "{{validUntil}}", "SerializedTokenCache": [] {{more}} """);

    [Fact]
    public void TimelineTypeAndSourceTypeAreRegisteredUnderTheConstant()
    {
        Assert.Contains(host.Host.Services.TimelineTypes, t => t.Name == ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        Assert.Contains(host.Host.Services.SourceTypes, s => s.Name == ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        Assert.Contains(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, host.Host.Services.Wizards);
        Assert.IsType<ExchangeCalendarTimeline>(host.Host.LoadTimeline(Timeline("")));
    }

    [Fact]
    public void ActivitiesOfTheSelectedCalendarsDayByDay()
    {
        var timeline = TokenTimeline("tok-a", more: """, "SelectedCalendars": [ "c1", "c2" ]""");

        // The whole two-day output must match in order, so selection, zone shift, midnight split,
        // defaults and the absence of calendar c3 are all checked at once.
        Assert.Equal(Selected.ReplaceLineEndings(), host.Run($"activities {timeline} 2026-12-01 2026-12-02"));
    }

    [Fact]
    public void WithoutSelectionTheDefaultCalendarFillsTheMainGroup()
    {
        // With no selection, the default calendar c1 is read. Its lines carry the SourceTypeName
        // label and the default colour, not the calendar's own name and colour.
        var expected = $"2026-12-01 09:00 - 2026-12-01 09:30 | {ExchangeCalendarLoaderPluginConstants.SourceTypeName} #6666C8 | Standup (Room 4) [Team, Daily] | active";

        Assert.Equal(expected, host.Run($"activities {TokenTimeline("tok-a")} 2026-12-01 2026-12-01").Split(Environment.NewLine)[0]);
    }

    [Fact]
    public void DayViewGivesTheSameActivities()
    {
        var timeline = TokenTimeline("tok-a", more: """, "SelectedCalendars": [ "c1", "c2" ]""");

        Assert.Equal(string.Join(Environment.NewLine, Selected.ReplaceLineEndings().Split(Environment.NewLine)[2..5]),
            host.Run($"dayview {timeline} 2026-12-02 2026-12-02"));
    }

    [Fact]
    public void EachTimelineIsReadWithItsOwnStoredToken()
    {
        // A run with the other token comes first, so the assertion below shows the second timeline
        // is not served from the first one's account.
        host.Run($"activities {TokenTimeline("tok-a")} 2026-12-01 2026-12-01");

        Assert.Equal($"2026-12-01 10:00 - 2026-12-01 11:00 | {ExchangeCalendarLoaderPluginConstants.SourceTypeName} #6666C8 | Other account | active",
            host.Run($"activities {TokenTimeline("tok-b")} 2026-12-01 2026-12-01"));
    }

    [Fact]
    public void TimelineWithoutCredentialsOrWithAnExpiredTokenFails()
    {
        // A timeline with no properties fails with this exact message, while an expired
        // ValidUntilUtc only has to produce some dayview error.
        Assert.Equal("error: Missing timeline user name, Exchange calendar name or access token from timeline properties",
            host.Run($"activities {Timeline("")} 2026-12-01 2026-12-01"));
        Assert.StartsWith("dayview error: ", host.Run($"dayview {TokenTimeline("tok-a", "2020-01-01T00:00:00Z")} 2026-12-01 2026-12-01"));
    }

    [Fact]
    public void LegacyTimelineReadsItsCalendarFromTheEwsEndpoint()
    {
        using var listener = new HttpListener();
        // The port is random in 40000 to 59999, and exchange_ews_url points the plugin at this
        // listener.
        var port = 40000 + Random.Shared.Next(20000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/EWS/");
        listener.Start();
        Environment.SetEnvironmentVariable("exchange_ews_url", $"http://127.0.0.1:{port}/EWS/Exchange.asmx");
        string request = null, authorization = null;
        // Serves exactly one request and records its Authorization header and body for the checks
        // after the run.
        var server = Task.Run(() =>
        {
            var context = listener.GetContext();
            authorization = context.Request.Headers["Authorization"];
            request = new StreamReader(context.Request.InputStream).ReadToEnd();
            // The reply holds an item on the day before, one crossing into the next day and an
            // all-day item on the next day. Only the middle one may appear in the output.
            var response = Encoding.UTF8.GetBytes("""
                <s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>
                <m:FindItemResponse xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages" xmlns:t="http://schemas.microsoft.com/exchange/services/2006/types">
                <m:ResponseMessages><m:FindItemResponseMessage ResponseClass="Success"><m:RootFolder><t:Items>
                <t:CalendarItem><t:ItemId Id="A0"/><t:Subject>Prev day</t:Subject>
                  <t:Start>2026-11-30T10:00:00Z</t:Start><t:End>2026-11-30T12:00:00Z</t:End><t:IsAllDayEvent>false</t:IsAllDayEvent></t:CalendarItem>
                <t:CalendarItem><t:ItemId Id="A1"/><t:Subject>Review</t:Subject><t:Location>Room 9</t:Location>
                  <t:Categories><t:String>Work</t:String></t:Categories>
                  <t:Start>2026-12-01T23:00:00Z</t:Start><t:End>2026-12-02T01:00:00Z</t:End><t:IsAllDayEvent>false</t:IsAllDayEvent></t:CalendarItem>
                <t:CalendarItem><t:ItemId Id="A2"/><t:Subject>Trip</t:Subject>
                  <t:Start>2026-12-02T00:00:00Z</t:Start><t:End>2026-12-03T00:00:00Z</t:End><t:IsAllDayEvent>true</t:IsAllDayEvent></t:CalendarItem>
                </t:Items></m:RootFolder></m:FindItemResponseMessage></m:ResponseMessages></m:FindItemResponse></s:Body></s:Envelope>
                """);
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(response);
            context.Response.Close();
        });
        var timeline = Timeline("""  "UserName": "me@example.org:secret", "CalendarName": "team@example.org" """);

        var activities = host.Run($"activities {timeline} 2026-12-01 2026-12-01");

        // Waiting on the server task ensures request and authorization are set before they are
        // read.
        server.Wait();
        // The crossing item is cut at 23:59 of the requested day, its times print as sent, and
        // location and category are appended.
        Assert.Equal($"2026-12-01 23:00 - 2026-12-01 23:59 | {ExchangeCalendarLoaderPluginConstants.SourceTypeName} #6666C8 | Review (Room 9) [Work] | active", activities);
        // The UserName property is sent whole, colon included, as Base64 Basic credentials.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("me@example.org:secret")), authorization);
        // The query window reaches one day on each side of the requested day, yet the neighbouring
        // items are still left out of the output.
        Assert.Contains("<m:CalendarView StartDate=\"2026-11-30T00:00:00Z\" EndDate=\"2026-12-02T23:59:59Z\" />", request);
        // CalendarName is sent as the mailbox address whose calendar is queried.
        Assert.Contains("<t:EmailAddress>team@example.org</t:EmailAddress>", request);
    }
}
