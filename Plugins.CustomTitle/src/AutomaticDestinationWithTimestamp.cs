/*
 * Pairs an automatic jump-list destination with a timestamp, and keeps both values read-only once
 * the object is constructed.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestination AutomaticDestination { get; }
        public DateTime Timestamp { get; }

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            AutomaticDestination = automaticDestination;
            Timestamp = timestamp;
        }
    }
}
