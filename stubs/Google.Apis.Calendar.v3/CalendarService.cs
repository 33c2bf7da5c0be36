// Stand-in for Google.Apis.Calendar.v3 (not served): the calendar service the plug-in creates and the
// data types it reads. The calls themselves are answered by the calendar library's stand-in.
using System.Collections.Generic;
using Google.Apis.Http;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService(BaseClientService.Initializer initializer)
    {
        public IConfigurableHttpClientInitializer HttpClientInitializer { get; } = initializer.HttpClientInitializer;

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string BackgroundColor { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
    }
}
