/*
 * Registers BluebeamRevuRetriever as the one shared IDocumentRetreiver that the host resolves.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
namespace Plugins.BluebeamRevu
{
  public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
  {
    public void ConfigureServices(IServiceCollection services)
    {
      services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
    }
  }
}
