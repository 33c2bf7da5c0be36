namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// ARGB colour of a calendar that has none: the importer's fallback group colour (102, 102, 200).
    /// </summary>
    public static class Office365DefaultCalendarColor
    {
        public static int Get()
        {
            return unchecked((int)0xFF6666C8);
        }
    }
}
