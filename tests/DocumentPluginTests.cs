/*
 * Checks document plug-ins through TestHost. The first class writes a binary recents file into a
 * version-numbered folder under a temporary XDG_CONFIG_HOME. It expects a window whose title names
 * a file there to yield that file's full path with type PDF, and a wrong title, process, version
 * or file to yield none. The second class expects programs reached over COM to give no document,
 * because MarshalEx.GetActiveObject always throws here.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Plugins.Tests;

public class BluebeamRevuTests : IDisposable
{
    private readonly string home = Directory.CreateTempSubdirectory("config").FullName;
    private readonly string recents;

    public BluebeamRevuTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // The plug-in builds the path with Windows separators; here they are part of the names.
        var folder = Path.Combine(home, @"Bluebeam Software\Revu\20");
        // The folder's last name, 20, matches the major version in the window strings below.
        Directory.CreateDirectory(folder);
        recents = Path.Combine(folder, @"recents\recents.dat");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Writes the layout with BinaryWriter, so strings carry a length prefix before their UTF-8
    /// bytes and numbers are little-endian. The header holds the record count between two zero
    /// fields. Each record holds the folder, the file name and the modified time in ticks, among
    /// fixed values the tests never vary.
    /// </summary>
    private void WriteRecents(params (string Folder, string File, DateTime Modified)[] records)
    {
        using var writer = new BinaryWriter(File.Create(recents), Encoding.UTF8);
        writer.Write(0L);
        writer.Write((uint)records.Length);
        writer.Write(0u);
        foreach (var record in records)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(record.Folder);
            writer.Write(record.File);
            writer.Write(record.Modified.Ticks);
            writer.Write(3);
            writer.Write("opened");
            writer.Write("profile");
        }
    }

    [Fact]
    public void RevuWindowGivesTheRecentsRecord()
    {
        WriteRecents(("/plans", "plan.pdf", new DateTime(2026, 1, 1)));
        using var host = new TestHost();

        // The title reduces to "plan", which matches the record "plan.pdf"; its folder and name
        // join into the second field.
        Assert.Equal("document: plan.pdf | /plans/plan.pdf | PDF | ", host.Document("Revu.exe 10 20 plan - Bluebeam Revu x64"));
    }

    [Theory]
    [InlineData("plan - Bluebeam Revu x64*")]
    [InlineData("plan - Bluebeam® Revu® eXtreme")]
    [InlineData("plan")]
    public void TitleSuffixesAndTheUnsavedAsteriskAreDropped(string title)
    {
        WriteRecents(("/plans", "plan.pdf", new DateTime(2026, 1, 1)));
        using var host = new TestHost();

        // The process name "BluebeamRevu.exe" is accepted as well as "Revu.exe", and each of these
        // titles reduces to "plan".
        Assert.Equal("document: plan.pdf | /plans/plan.pdf | PDF | ", host.Document("BluebeamRevu.exe 10 20 " + title));
    }

    [Fact]
    public void NewestOfTwoRecordsWithTheSameNameWins()
    {
        // The newest record sits in the middle, so winning by first or last position would fail
        // this test.
        WriteRecents(("/old", "plan.pdf", new DateTime(2025, 1, 1)), ("/new", "plan.pdf", new DateTime(2026, 1, 1)), ("/older", "plan.pdf", new DateTime(2024, 1, 1)));
        using var host = new TestHost();

        Assert.Equal("document: plan.pdf | /new/plan.pdf | PDF | ", host.Document("Revu.exe 10 20 plan - Bluebeam Revu"));
    }

    [Fact]
    public void UnknownTitleMissingOrCorruptRecentsGiveNoDocument()
    {
        using var host = new TestHost();
        Assert.Equal("document: none", host.Document("Revu.exe 10 20 plan - Bluebeam Revu"));

        // The file is written after the host started, and a title with no matching record still
        // gives none.
        WriteRecents(("/plans", "plan.pdf", new DateTime(2026, 1, 1)));
        Assert.Equal("document: none", host.Document("Revu.exe 10 20 other - Bluebeam Revu"));

        File.WriteAllBytes(recents, new byte[] { 1, 2, 3 });
        // Three bytes can't hold the header. The write time is moved a minute ahead so it differs
        // from that of the file written just before, and even "plan", which that file held, now
        // gives none.
        File.SetLastWriteTimeUtc(recents, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal("document: none", host.Document("Revu.exe 10 20 plan - Bluebeam Revu"));
    }

    [Fact]
    public void NoMajorVersionOrOtherProcessGivesNoDocument()
    {
        WriteRecents(("/plans", "plan.pdf", new DateTime(2026, 1, 1)));
        using var host = new TestHost();

        // Without a major version no document is found even though the title matches. A process
        // other than the two accepted names gives none for the same title.
        Assert.Equal("document: none", host.Document("Revu.exe 10 - plan - Bluebeam Revu"));
        Assert.Equal("document: none", host.Document("notepad.exe 10 20 plan - Bluebeam Revu"));
    }
}

public class ComDocumentTests
{
    [Theory]
    [InlineData("inventor 7 - part.ipt - Autodesk Inventor")]
    [InlineData("MsProject 8 16 Plan A.mpp")]
    public void ProgramThatIsNotRunningGivesNoDocument(string window)
    {
        using var host = new TestHost();

        Assert.Equal("document: none", host.Document(window));
    }
}
