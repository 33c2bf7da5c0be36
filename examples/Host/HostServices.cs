/*
 * One object implements every registry and factory interface that plug-ins are given. Whatever a
 * plug-in registers therefore lands in the lists and dictionaries below, which PluginHost reads.
 * Translation and Decrypt return their input unchanged.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace Host;

/// <summary>The host's registries and factories that plug-ins are handed.</summary>
public class HostServices : ITranslator, ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineEntityFactory, ITimelineFactory, IPE
{
    /// <summary>
    /// The lists keep every registration, duplicates included; the dictionaries keep only the last
    /// one for each type name.
    /// </summary>
    public List<TimelineType> TimelineTypes { get; } = new();
    public List<SourceType> SourceTypes { get; } = new();
    public List<string> Wizards { get; } = new();
    public Dictionary<string, IActivityFetcher> Fetchers { get; } = new();
    public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
    private readonly Dictionary<string, Func<Timeline>> timelineFactories = new();
    private readonly Dictionary<string, Func<Activity>> entityFactories = new();

    public string GetTranslation(string key) => key;

    public string Decrypt(string text) => text;

    public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

    /// <summary>
    /// Delegate covariance, which the Timeline constraint allows, lets a Func&lt;T&gt; be stored as
    /// a Func&lt;Timeline&gt;.
    /// </summary>
    public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
        timelineFactories[timelineTypeName] = createTimeline;

    public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : Activity =>
        entityFactories[timelineTypeName] = createEntity;

    public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

    public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => Fetchers[timelineTypeName] = fetcher;

    public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

    /// <summary>
    /// Only the name is recorded, for the "with wizard" mark in Registrations; the factory is
    /// neither kept nor called.
    /// </summary>
    public void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel) => Wizards.Add(timelineTypeName);

    /// <summary>
    /// The type's registered factory makes a new entity on every call when its product is a T. With
    /// no factory, or a product of another type, new T() is used instead.
    /// </summary>
    public T Create<T>(Timeline timeline) where T : class, new() =>
        entityFactories.TryGetValue(timeline.TimelineType.Name, out var create) && create() is T entity ? entity : new T();

    public Timeline Create(string timelineTypeName, string sourceTypeName)
    {
        // A type name with no registered factory throws KeyNotFoundException.
        var timeline = timelineFactories[timelineTypeName]();
        timeline.SourceTypeName = sourceTypeName;
        return timeline;
    }
}
