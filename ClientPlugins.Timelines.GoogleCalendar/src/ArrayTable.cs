namespace ClientPlugins.Timelines.GoogleCalendar
{
  /// <summary>
  /// The plug-in's hidden value table. It holds no hidden value here: a value is its index.
  /// </summary>
  internal static class ArrayTable
  {
    public static int GetInt(int index) => index;
  }
}
