/*
 * Checks the Outlook calendar plugin on a machine without Outlook. A timeline file must round-trip
 * its calendar list and category flag, while reading activities, showing the day view and listing
 * calendar folders must fail. OutlookGroups is tested on its own for choosing a category group and
 * mapping colour indexes.
 */
using System;
using System.IO;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Plugins.Tests;

public class OutlookCalendarTests : IDisposable
{
    private readonly TestHost host = new();
    private readonly string timeline;

    public OutlookCalendarTests()
    {
        timeline = Path.Combine(host.DataDir, "outlook.json");
        // The first calendar has a null id next to one with an id, so both forms must survive
        // loading.
        File.WriteAllText(timeline, $$"""
            { "type": "{{OutlookCalendarPlugin.TimelineTypeName}}", "key": "o1", "properties": {
              "OutlookCalendars": [ { "OutlookCalendarId": null, "Name": "Calendar", "Color": 255 }, { "OutlookCalendarId": "AB12", "Name": "Team", "Color": 16711680 } ],
              "UseCategories": true } }
            """);
    }

    public void Dispose() => host.Dispose();

    [Fact]
    public void TimelineTypeIsRegisteredAndItsTimelineKeepsItsCalendars()
    {
        Assert.Contains(host.Host.Services.TimelineTypes, t => t.Name == OutlookCalendarPlugin.TimelineTypeName);

        var outlookTimeline = Assert.IsType<OutlookCalendarTimeline>(host.Host.LoadTimeline(timeline));

        Assert.True(outlookTimeline.UseCategories);
        // Each entry is compared as an id, name and colour triple, in file order.
        Assert.Equal(new[] { (null, "Calendar", 255), ("AB12", "Team", 16711680) },
            outlookTimeline.OutlookCalendars.ConvertAll(c => (c.OutlookCalendarId, c.Name, c.Color)));
    }

    [Fact]
    public void WithoutOutlookActivitiesAndDayViewFail()
    {
        // Both commands must report an error rather than print activities when Outlook is absent.
        Assert.StartsWith("error: ", host.Run($"activities {timeline} 2026-12-01 2026-12-01"));
        Assert.StartsWith("dayview error: ", host.Run($"dayview {timeline} 2026-12-01 2026-12-01"));
    }

    [Fact]
    public void CalendarFolderListSaysOutlookIsNotFound()
    {
        var error = Assert.Throws<InvalidOperationException>(() => OutlookCalendarImporter.GetAllCalendarFolders());

        Assert.Equal("Outlook is not found on this computer.", error.Message);
    }
}

public class OutlookGroupsTests
{
    [Fact]
    public void CategoryGroupIsTheFirstListedCategoryMatchedExactlyElseTheDefault()
    {
        var groups = new OutlookGroups();
        // With no groups and no default group, any lookup throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));
        var work = new Group { DisplayName = "Work" };
        var calendar = new Group { DisplayName = "Calendar" };
        var team = new Group { DisplayName = "Team" };
        groups.Add(work);
        groups.SetDefaultGroup(new Group());
        groups.SetDefaultGroup(calendar);
        groups.SetDefaultGroup(team);

        // Each SetDefaultGroup replaces the previous default in the list, so only work and the
        // last default, team, remain.
        Assert.Equal(new[] { work, team }, groups);
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        // Only the first listed category is matched, and case counts: Travel, Work and lowercase
        // work both fall back to the default team.
        Assert.Same(team, groups.GetGroup("Travel, Work"));
        Assert.Same(team, groups.GetGroup("work"));
        Assert.Same(team, groups.GetGroup(""));
    }

    [Fact]
    public void CategoryColoursMapFromTheOutlookIndex()
    {
        // Valid indexes run from 0 to 25. Any index outside that range throws.
        Assert.Equal(0xFBBBBB, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xD5D0C5, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
