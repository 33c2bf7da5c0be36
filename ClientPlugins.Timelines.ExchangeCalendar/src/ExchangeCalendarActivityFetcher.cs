using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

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
        private readonly Office365CalendarService m_Office365CalendarService;
        private readonly IPE m_Ipe;
        private readonly GlobalAppSettings m_globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            m_TimelineEntityFactory = timelineEntityFactory;
            m_Credentials = credentials;
            m_Office365CalendarService = office365CalendarService;
            m_Ipe = ipe;
            m_globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The service is called before the first item is yielded, so nothing is fetched until the
        /// caller starts enumerating.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline) timeline;
            // The timeline's own stored token is used, so a restart needs no new sign-in and each
            // account's timeline is read with its own token.
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                m_Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }
            TimeSpan dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();

            // Each activity gets factories rather than entities, so groups and activities are
            // created against this timeline only when the importer asks for them. Days are read one
            // by one and each day's activities are ordered by end time.
            for (var date = startDate; date <= endDate; date++)
            {
                Activity[] activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                    () => m_TimelineEntityFactory.Create<Group>(timeline),
                    () => m_TimelineEntityFactory.Create<Activity>(timeline),
                    date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift),
                    m_Office365CalendarService, m_Ipe.Decrypt, dayStartShift);
                foreach (Activity activity in activities.OrderBy(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
