namespace ClientPlugins.Timelines.GoogleCalendar
{
  /// <summary>
  /// The plug-in's hidden string table. It holds no hidden text here: an entry's key is its id.
  /// </summary>
  internal static class StringTable
  {
    public static string Lookup(int id) => id.ToString();
  }
}
