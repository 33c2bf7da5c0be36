/*
 * Plug-in constructors do their registering into the one shared HostServices instance. They are
 * therefore resolved only after the container is built. Retrievers and status providers are
 * collected last, once every assembly has added its services. Execute then answers each typed line
 * from those.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Host;

/// <summary>
/// Does the host's part: registers its services, runs every plug-in's configurator, builds the
/// container, creates the [Plugin] classes and answers the typed commands.
/// </summary>
public class PluginHost
{
    /// <summary>
    /// Only these assemblies are scanned, so a plug-in outside this list is never loaded.
    /// </summary>
    public static readonly Assembly[] PluginAssemblies =
    {
        typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPluginServiceConfigurator).Assembly,
        typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPluginServiceConfigurator).Assembly,
        typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPluginServiceConfigurator).Assembly,
        typeof(Plugins.BluebeamRevu.BluebeamRevuPluginServiceConfigurator).Assembly,
        typeof(Plugins.CustomTitle.CustomTitlePluginServiceConfigurator).Assembly,
        typeof(Plugins.AutoDeskInventor.AutoDeskInventorPluginServiceConfigurator).Assembly,
        typeof(Plugins.MsProject.MsProjectPluginServiceConfigurator).Assembly,
        typeof(Plugins.Socket.SocketPluginServiceConfigurator).Assembly,
    };

    public GlobalAppSettings Settings { get; }
    public HostServices Services { get; } = new();
    public IContainer Container { get; }
    private readonly IDocumentRetreiver[] retrievers;
    private readonly IApplicationStatusProvider[] statusProviders;

    public PluginHost(string dataDir)
    {
        Settings = new GlobalAppSettings(dataDir);
        IServiceCollection services = new ServiceCollection();
        services.AddSingleton(Settings);
        services.AddSingleton<TimelinesMessageClient>();
        // Every interface resolves to the same HostServices instance, so registrations made
        // through any of them are seen by Registrations and Execute.
        services.AddSingleton<Finkit.ManicTime.Common.ITranslator>(Services);
        services.AddSingleton<Finkit.ManicTime.Client.ActivityTimelines.ITimelineTypeRegistry>(Services);
        services.AddSingleton<Finkit.ManicTime.Client.Plugins.ISourceTypeRegistry>(Services);
        services.AddSingleton<Finkit.ManicTime.Plugins.ITimelineEntityFactory>(Services);
        services.AddSingleton<Finkit.ManicTime.Client.Views.ITimelineFactory>(Services);
        services.AddSingleton<Finkit.ManicTime.Common.Servers.Repositories.IPE>(Services);

        var builder = new ContainerBuilder();
        var pluginTypes = new List<Type>();
        foreach (var assembly in PluginAssemblies)
        {
            var name = assembly.GetName().Name;
            // Each assembly gets its own context: its name as the spec, dataDir/plugins/<name> as
            // the content folder, and the folder it was loaded from.
            var context = new PluginContext(name, Path.Combine(dataDir, "plugins", name), Path.GetDirectoryName(assembly.Location));
            var types = LoadableTypes(assembly);
            try
            {
                // Descriptors go into a separate collection and are copied to the shared one only
                // after every configurator of the assembly succeeds. A failure leaves none of them
                // registered and, through continue, also skips the assembly's [Plugin] classes.
                var pluginServices = new ServiceCollection();
                foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t)))
                {
                    // A constructor taking PluginContext is preferred; otherwise the parameterless
                    // one is used.
                    var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) is { } constructor
                        ? constructor.Invoke(new object[] { context })
                        : Activator.CreateInstance(type);
                    ((IServiceConfigurator)configurator).ConfigureServices(pluginServices);
                }
                foreach (var descriptor in pluginServices)
                    services.Add(descriptor);
            }
            catch (Exception e)
            {
                // Constructor failures arrive wrapped in TargetInvocationException, so the inner
                // message is logged when there is one.
                ApplicationLog.WriteError($"{name} is not loaded: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
                continue;
            }
            foreach (var type in types.Where(t => t.IsDefined(typeof(PluginAttribute))))
            {
                // The typed parameter gives each plug-in its own assembly's context, and
                // SingleInstance makes later resolves return the same object.
                builder.RegisterType(type).WithParameter(new TypedParameter(typeof(PluginContext), context)).SingleInstance();
                pluginTypes.Add(type);
            }
        }
        builder.Populate(services);
        Container = builder.Build();
        // Resolving is what runs each plug-in's constructor; the resolved object is not kept.
        foreach (var type in pluginTypes)
            Container.Resolve(type);

        // Retrievers run in ascending CallOrder, with a missing attribute counting as 0. OrderBy
        // is stable, so ties keep their registration order.
        retrievers = Container.Resolve<IEnumerable<IDocumentRetreiver>>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0).ToArray();
        // Providers with a higher priority come first. A missing attribute gives null, which the
        // default comparer ranks lowest, so those providers come last.
        statusProviders = Container.Resolve<IEnumerable<IApplicationStatusProvider>>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority).ToArray();
    }

    /// <summary>Types of the assembly that load here (WPF types don't: no WPF runtime on this machine).</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // Types that failed to load are null in the exception's array and are dropped, so an
            // assembly with some unloadable types still yields the rest.
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    public IEnumerable<string> Registrations() =>
        Services.TimelineTypes.Select(t => $"timeline type: {t.Name} ({t.GetDefaultDisplayName()})")
            .Concat(Services.SourceTypes.Select(s => $"source type: {s.Name} ({s.GetDisplayName()}){(Services.Wizards.Contains(s.Name) ? " with wizard" : "")}"));

    public string Execute(string command)
    {
        // The command splits into at most five parts, so a window title keeps its spaces: "window
        // app.exe 12 3 Two words" gives the title "Two words". A command with too few parts throws
        // IndexOutOfRangeException, which is reported as an error line.
        var parts = command.Trim().Split(' ', 5);
        try
        {
            switch (parts[0])
            {
                case "window":
                    // A dash stands for an unknown process id or version. Any other text that is
                    // not a number throws FormatException.
                    return Window(parts[1], parts[2] == "-" ? null : int.Parse(parts[2]), parts[3] == "-" ? null : int.Parse(parts[3]),
                        parts.Length > 4 ? parts[4] : "");
                case "set":
                    // The command is split again into three parts so the setting's value may
                    // contain spaces.
                    var setting = command.Trim().Split(' ', 3);
                    Settings.Set(setting[1], setting[2]);
                    return $"set {setting[1]} = {setting[2]}";
                case "activities":
                    var timeline = LoadTimeline(parts[1]);
                    return Format(Services.Fetchers[timeline.TimelineType.Name]
                        .Enumerate(timeline, Day(parts[2]), Day(parts[3]), null, DefaultNodeBehavior.None));
                case "dayview":
                    return DayView(LoadTimeline(parts[1]), Day(parts[2]), Day(parts[3]));
                default:
                    return "unknown command: " + parts[0];
            }
        }
        catch (Exception e)
        {
            // Every failure becomes one error line, so the input loop keeps going.
            return "error: " + e.Message;
        }
    }

    private string Window(string processName, int? processId, int? majorVersion, string title)
    {
        var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, ProductMajorPart = majorVersion, WindowTitle = title };
        // Select is lazy, so retrievers after the first non-null document are not asked.
        var document = retrievers.Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
        var process = new ActiveProcess { ProcessName = processName, ProcessId = processId };
        var status = statusProviders.Select(p => p.GetApplicationStatus(process, 0)).FirstOrDefault(s => s != null);
        return (document == null
                   ? "document: none"
                   : $"document: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType} | {document.Title}")
               + Environment.NewLine + "status: " + (status?.ToString() ?? "none");
    }

    private string DayView(Timeline timeline, int firstDay, int lastDay)
    {
        TimeSpan dayStartShift = Settings.GetSnapshot().GetDayStartShift();
        var loaded = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult> Result, Exception Error)>();
        // The loader gets this one timeline with null as its state and reports back through the
        // callback. TrySetResult makes a repeated callback be ignored.
        Services.DayViewLoaders[timeline.TimelineType.Name].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            firstDay.AsStartDateTime(dayStartShift), lastDay.AsEndDateTime(dayStartShift),
            (result, error) => loaded.TrySetResult((result, error)));
        // This blocks until the callback runs, so a loader that never calls back leaves Execute
        // waiting.
        var (result, error) = loaded.Task.Result;
        return error != null ? "dayview error: " + error.Message : Format(result[timeline].Activities);
    }

    /// <summary>
    /// A timeline file holds the timeline type name, its key and its properties; text is stored as
    /// text, other values as JSON.
    /// </summary>
    public Timeline LoadTimeline(string file)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        var root = json.RootElement;
        var type = root.GetProperty("type").GetString();
        // The type name is also used as the source type name.
        var timeline = Services.Create(type, type);
        timeline.TimelineKey = root.GetProperty("key").GetString();
        foreach (var property in root.GetProperty("properties").EnumerateObject())
            timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
        return timeline;
    }

    /// <summary>
    /// Converts a yyyy-MM-dd date to its DateOnly day number, the integer form that the fetcher and
    /// day-view calls take.
    /// </summary>
    private static int Day(string date) => DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;

    private static string Format(IEnumerable<Activity> activities)
    {
        var lines = activities.Select(a =>
            $"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm} | {a.Group?.DisplayName} #{a.Group?.Color:X6} | {a.DisplayName} | {(a.IsActive ? "active" : "inactive")}").ToArray();
        return lines.Length == 0 ? "no activities" : string.Join(Environment.NewLine, lines);
    }
}
