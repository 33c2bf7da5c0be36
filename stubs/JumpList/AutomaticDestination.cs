// Stand-in for the JumpList library (not served): a jump-list file here is plain text, one entry a
// line: target path, tab, last-used time (ISO 8601).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    public AutomaticDestination(string sourceFile)
    {
        DestListEntries = File.ReadAllLines(sourceFile)
            .Select(line => line.Split('\t'))
            .Where(columns => columns.Length == 2)
            .Select(columns => new DestListEntry(columns[0], DateTimeOffset.Parse(columns[1], CultureInfo.InvariantCulture)))
            .ToList();
    }

    public List<DestListEntry> DestListEntries { get; }
}

public class DestListEntry(string path, DateTimeOffset lastModified)
{
    public string Path { get; } = path;
    public DateTimeOffset LastModified { get; } = lastModified;
}
