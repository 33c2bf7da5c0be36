namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The plug-in's hidden value table. It holds no hidden value here: a value is its index.
    /// </summary>
    internal static class ValueTables
    {
        public static int GetInt(int index)
        {
            return index;
        }
    }
}
