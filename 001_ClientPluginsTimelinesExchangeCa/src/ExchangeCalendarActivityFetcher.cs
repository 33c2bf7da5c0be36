using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.QueryLanguage;
using Finkit.ManicTime.Shared.QueryLanguage.Nodes;
using Finkit.ManicTime.Shared.Tags;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Turns the configured calendars' events for a date range into timeline activities for one
    /// timeline, yielded in order of end time.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory m_TimelineEntityFactory;
        private readonly Office365Credentials m_Credentials;
        private readonly Office365CalendarService m_Office365CalenderService;
        private readonly IPE m_Ipe;
        private readonly GlobalAppSettings m_globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            m_TimelineEntityFactory = timelineEntityFactory;
            m_Credentials = credentials;
            m_Office365CalenderService = office365CalenderService;
            m_Ipe = iIpe;
            m_globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The service is called before the first item is yielded, so nothing is fetched until the
        /// caller starts enumerating.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            SortedDictionary<DateTimeOffset, Office365CalendarActivity> activities = m_Office365CalenderService.GetCalendarActivities(
                m_Credentials, m_globalAppSettings.ExchangeCalendarSettings.MaxNumberOfCalendarsToShowInTimeline, startDate, endDate, out List<string> failedCalendars);
            
            // Each activity gets factories rather than entities, so groups and activities are
            // created against this timeline only when the activity asks for them. The dictionary
            // is keyed by start time, so the explicit OrderBy re-sorts by end time.
            foreach (Activity activity in activities.Values.Select(a => new ExchangeCalendarActivity(() =>
                m_TimelineEntityFactory.Create<Group>(timeline), 
                () => m_TimelineEntityFactory.Create<Activity>(timeline),
                a.Calendar, a.Subject, a.Body, a.WebLink, a.Location, a.StartTime, a.StartTimeZone,
                a.EndTime, a.EndTimeZone, a.ShowAs, a.IsOnlineMeeting, a.OnlineMeetingUrl, a.OrganizerName, a.OrganizerEmail))
                .OrderBy(a => a.EndTime))
                yield return activity;
        }
    }
}
