/*
 * Registers the fetcher and the day-view loader as singletons, so the container injects one shared
 * instance of each into OutlookCalendarPlugin.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            services.AddSingleton<OutlookCalendarDayViewLoader>();
        }
    }
}
