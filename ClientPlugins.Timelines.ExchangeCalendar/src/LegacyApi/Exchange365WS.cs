using System;

namespace ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS
{
    /// <summary>
    /// A calendar item of an EWS FindItem response, with the members the importer reads. Times are UTC.
    /// </summary>
    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public bool IsAllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }
}
