/*
 * A timeline whose two settings, the calendars to read and whether categories are used, are
 * entries of the base class's Properties dictionary. The constructor only passes its arguments on
 * to the base.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Settings live in the inherited Properties dictionary under each property's own name.
    /// </summary>
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get { return GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)); }
            // The key is the property's own name, so renaming the property changes the key and
            // values stored under the old name are no longer found.
            set { Properties[nameof(OutlookCalendars)] = value; }
        }

        public bool UseCategories
        {
            get { return GetPropertyValueOrDefault<bool>(nameof(UseCategories)); }
            set { Properties[nameof(UseCategories)] = value; }
        }

        public OutlookCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
