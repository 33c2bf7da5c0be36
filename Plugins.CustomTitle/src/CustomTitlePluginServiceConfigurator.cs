/*
 * Builds the custom-title services by hand and registers them as singleton instances, so the
 * container always hands out these same objects. The jump-list retriever is created first because
 * the title retriever takes it in its constructor.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // One shared instance: the plugin's enable switch then reaches the object the title
        // retriever uses.
        var jumpListRecentFileRetrieverService = new JumpListRecentFileRetriever();

        CustomTitleRetreiver customTitleRetreiverService = new CustomTitleRetreiver(
            this.pluginContext.AssemblyDir,
            this.pluginContext.ContentDir,
            jumpListRecentFileRetrieverService);

        // Register the services
        services.AddSingleton(jumpListRecentFileRetrieverService);
        // Registered under the interface and, next line, its own type; both resolve to this one
        // object.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiverService);
        services.AddSingleton(customTitleRetreiverService);
    }
}
