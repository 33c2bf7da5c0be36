using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

/// <summary>A host as the example program starts it, on a data folder of its own.</summary>
public sealed class TestHost : IDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("host").FullName;
    public PluginHost Host { get; }

    public TestHost()
    {
        Host = new PluginHost(DataDir);
    }

    public string Run(string command) => Host.Execute(command);

    /// <summary>The document line of a window command.</summary>
    public string Document(string window) => Run("window " + window).Split(Environment.NewLine)[0];

    public void Dispose() => Directory.Delete(DataDir, true);
}
