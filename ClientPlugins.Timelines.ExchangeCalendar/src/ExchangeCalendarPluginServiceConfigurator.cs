/*
 * Registers the plugin's services with the dependency-injection container. Authentication,
 * credentials, data access, the calendar service, the loader and the fetcher are singletons shared
 * across resolutions. The add-timeline wizard view model is transient, so each resolution gets a
 * fresh instance.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
        }
    }
}
