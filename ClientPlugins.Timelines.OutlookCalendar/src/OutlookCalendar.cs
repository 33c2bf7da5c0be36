namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// One calendar folder that a timeline imports. A null id stands for the default calendar.
    /// </summary>
    public class OutlookCalendar
    {
        public string OutlookCalendarId { get; set; }
        public string Name { get; set; }
        public int Color { get; set; }
    }
}
