/*
 * Drives the custom-title document plug-in through TestHost. Each test writes tab-separated rules
 * files, and sometimes a jump-list file, then asks the host what document a window describes and
 * compares the answer string. The constructor points XDG_CONFIG_HOME at a fresh temporary folder
 * before the host starts, so the jump-list file the tests write there is the one the plug-in
 * reads; Dispose undoes this. CustomTitleRulesFileTests separately checks that starting a
 * PluginHost moves a rules file from its old place into the new one.
 */
using System;
using System.IO;
using System.Threading;
using Autofac;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public class CustomTitleTests : IDisposable
{
    /// <summary>
    /// A new temporary folder for every test, since xUnit builds a new instance of the class for
    /// each test; it serves as the config home.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("config").FullName;
    private readonly TestHost host;
    private readonly string commonRules;
    private readonly string localRules;

    /// <summary>
    /// The variable must be set before TestHost is built. The rules paths come from the retriever
    /// the host's container gives, so the tests write to the files the plug-in reads.
    /// </summary>
    public CustomTitleTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        host = new TestHost();
        var retriever = host.Host.Container.Resolve<CustomTitleRetreiver>();
        commonRules = retriever.GetCommonRulesFilePath();
        localRules = retriever.GetLocalRulesFilePath();
    }

    /// <summary>
    /// The host goes first. Clearing the variable leaves it unset for later tests in the process,
    /// and the temporary folder goes with its contents. The common rules file is deleted on its
    /// own, so no common rule carries over to the next test.
    /// </summary>
    public void Dispose()
    {
        host.Dispose();
        File.Delete(commonRules);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Overwrites the jump-list file for the process under the home folder; each entry is a path
    /// and a UTC time separated by a tab. With no entries the file is left empty.
    /// </summary>
    private void WriteJumpList(params string[] entries)
    {
        var folder = Directory.CreateDirectory(Path.Combine(home, "Microsoft", "Windows", "Recent", "AutomaticDestinations"));
        File.WriteAllLines(Path.Combine(folder.FullName, "notepad.automaticDestinations-ms"), entries);
    }

    [Fact]
    public void LocalRulesGiveTheDocumentFromTheTitle()
    {
        // The common rule would name the document "common report.txt". The expected answer lacks
        // that, so the local rule for the same process is used ahead of it.
        File.WriteAllText(commonRules, "notepad.exe\t^(.+?) - Notepad$\t\tcommon $1\n");
        // The line starting with "#" and the line with no tab don't stop the rules after them from
        // applying. The write rule's fourth and fifth fields are the group and name formats; the
        // notepad rule has neither, so the captured text fills both.
        File.WriteAllText(localRules, "# notepad.exe\t^(.+)$\nnotab\nnotepad.exe\t^(.+?) - Notepad$\n" +
                                      "write.exe\t^(.+?) - Write$\t^(.+?) - Write$\tGroup $1\tName $1\n");

        // Window strings read as process name, process id, major version or "-" for none, then the
        // title. The answer joins the document's fields with " | ": here "report.txt" twice, then
        // "CustomTitle" and an empty last field.
        Assert.Equal("document: report.txt | report.txt | CustomTitle | ", host.Document("notepad.exe 42 - report.txt - Notepad"));
        Assert.Equal("document: Group a.doc | Name a.doc | CustomTitle | ", host.Document("write.exe 42 - a.doc - Write"));
        // "untitled" lacks the " - Notepad" ending, so neither the local nor the common rule
        // matches and no document is given.
        Assert.Equal("document: none", host.Document("notepad.exe 42 - untitled"));
    }

    [Fact]
    public void FormatRuleThatDoesNotMatchAndEmptyGroupFallToTheNextRule()
    {
        File.WriteAllText(localRules, "app.exe\t^(.+) - Draft$\t\tdraft $1\napp.exe\t^(x)?.*$\napp.exe\t^(?:\\[(.+)\\])?(.+?) - App$\n");

        // "a - Draft" matches the first rule, and its single format "draft $1" fills both fields.
        Assert.Equal("document: draft a | draft a | CustomTitle | ", host.Document("app.exe 1 - a - Draft"));
        // "b - App" fails the first rule. The second matches every title, but its only group
        // captures nothing, so it is skipped. In the third, the bracket group is empty and the
        // next group gives "b".
        Assert.Equal("document: b | b | CustomTitle | ", host.Document("app.exe 1 - b - App"));
        // Here the bracket group captures "c" and "d" comes second, so the first group that
        // captured text names the document.
        Assert.Equal("document: c | c | CustomTitle | ", host.Document("app.exe 1 - [c]d - App"));
    }

    [Fact]
    public void EditedLocalRulesAreReloaded()
    {
        File.WriteAllText(localRules, "notepad.exe\t^(.+?) - Notepad$\n");
        Assert.Equal("document: a.txt | a.txt | CustomTitle | ", host.Document("notepad.exe 42 - a.txt - Notepad"));

        // The new rule leaves ".txt" out of the capture, so getting "b" instead of "b.txt" shows
        // the edit was picked up.
        File.WriteAllText(localRules, "notepad.exe\t^(.+?)\\.txt - Notepad$\n");
        var document = "";
        // The reload isn't immediate: the title is asked again every 100 ms for up to 50 tries,
        // about five seconds, until the new answer appears.
        for (var i = 0; i < 50 && document != "document: b | b | CustomTitle | "; i++)
        {
            Thread.Sleep(100);
            document = host.Document("notepad.exe 42 - b.txt - Notepad");
        }
        Assert.Equal("document: b | b | CustomTitle | ", document);
    }

    [Fact]
    public void JumpListGivesTheFullPathWhileEnabled()
    {
        File.WriteAllText(localRules, "notepad.exe\t^(.+?) - Notepad$\n");
        // Both entries share the file name, and the expected path is the one with the later time.
        WriteJumpList("/old/report.txt\t2026-11-01T10:00:00Z", "/docs/report.txt\t2026-12-01T10:00:00Z");

        // While the jump-list setting is off, the name is the captured title text alone.
        Assert.Equal("document: report.txt | report.txt | CustomTitle | ", host.Document("notepad.exe 42 - report.txt - Notepad"));
        host.Run("set plugins.customTitle.jumpList.enabled true");
        // Each call uses a new process id. The cache test shows a result is kept for the same id
        // and title, so a new id forces a fresh lookup here.
        Assert.Equal("document: report.txt | /docs/report.txt | CustomTitle | ", host.Document("notepad.exe 43 - report.txt - Notepad"));

        File.Delete(Path.Combine(home, "Microsoft", "Windows", "Recent", "AutomaticDestinations", "notepad.automaticDestinations-ms"));
        // With the file gone the lookup finds nothing, and the name falls back to the title text.
        Assert.Equal("document: report.txt | report.txt | CustomTitle | ", host.Document("notepad.exe 44 - report.txt - Notepad"));
    }

    [Fact]
    public void FoundPathIsCachedForTheSameTitleUntilTheTitleChanges()
    {
        File.WriteAllText(localRules, "notepad.exe\t^(.+?) - Notepad$\n");
        WriteJumpList("/docs/report.txt\t2026-12-01T10:00:00Z");
        host.Run("set plugins.customTitle.jumpList.enabled true");
        Assert.Equal("document: report.txt | /docs/report.txt | CustomTitle | ", host.Document("notepad.exe 42 - report.txt - Notepad"));

        WriteJumpList();
        // Emptying the file doesn't change the answer for the same process and title, so the path
        // came from the cache.
        Assert.Equal("document: report.txt | /docs/report.txt | CustomTitle | ", host.Document("notepad.exe 42 - report.txt - Notepad"));
        host.Document("notepad.exe 42 - other.txt - Notepad");
        // The different title in between drops the cached path, and a fresh lookup against the
        // empty file falls back to the title text.
        Assert.Equal("document: report.txt | report.txt | CustomTitle | ", host.Document("notepad.exe 42 - report.txt - Notepad"));
    }

    [Fact]
    public void FailedLookupsAreRetriedUntilUsedUpThenTheTitleResultIsCached()
    {
        File.WriteAllText(localRules, "notepad.exe\t^(.+?) - Notepad$\n");
        host.Run("set plugins.customTitle.jumpList.enabled true");
        for (var i = 0; i < 2; i++)
            Assert.Equal("document: a.txt | a.txt | CustomTitle | ", host.Document("notepad.exe 1 - a.txt - Notepad"));
        // Two lookups failed with no jump list, yet the third, after the file appears, finds the
        // path, so a failed lookup is retried.
        WriteJumpList("/docs/a.txt\t2026-12-01T10:00:00Z");
        Assert.Equal("document: a.txt | /docs/a.txt | CustomTitle | ", host.Document("notepad.exe 1 - a.txt - Notepad"));

        for (var i = 0; i < 5; i++)
            Assert.Equal("document: b.txt | b.txt | CustomTitle | ", host.Document("notepad.exe 2 - b.txt - Notepad"));
        // After five failures the path written now is never found, because the title result is
        // cached. With the a.txt case, this puts the limit at three to five lookups.
        WriteJumpList("/docs/b.txt\t2026-12-01T10:00:00Z");
        Assert.Equal("document: b.txt | b.txt | CustomTitle | ", host.Document("notepad.exe 2 - b.txt - Notepad"));
    }
}

public class CustomTitleRulesFileTests
{
    /// <summary>
    /// Each row gives the old file's text, the new file's text or null for none, the expected new
    /// text, and whether the old file remains. A missing or empty new file counts as the default,
    /// so the old text moves in and the old file is removed, even when that text is empty. A
    /// non-empty new file is kept and the old one left alone.
    /// </summary>
    [Theory]
    [InlineData("custom", null, "custom", false)]
    [InlineData("custom", "", "custom", false)]
    [InlineData("", null, "", false)]
    [InlineData("old", "new", "new", true)]
    public void OldRulesFileIsMovedWhenTheNewOneIsStillTheDefault(string oldRules, string newRules, string expectedNew, bool oldStays)
    {
        var dataDir = Directory.CreateTempSubdirectory("data").FullName;
        var oldFile = Path.Combine(dataDir, "plugins", "customtitle.rules");
        // The retriever is built only to learn the local rules path under the given plug-in
        // folder; nothing else of it is used.
        var newFile = new CustomTitleRetreiver(null, Path.Combine(dataDir, "plugins", "Plugins.CustomTitle"), null).GetLocalRulesFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(newFile));
        File.WriteAllText(oldFile, oldRules);
        if (newRules != null)
            File.WriteAllText(newFile, newRules);

        // Building the PluginHost on the data folder is what runs the move.
        new Host.PluginHost(dataDir);

        Assert.Equal(expectedNew, File.ReadAllText(newFile));
        Assert.Equal(oldStays, File.Exists(oldFile));
        Directory.Delete(dataDir, true);
    }
}
