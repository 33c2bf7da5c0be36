/*
 * Parses a binary recent-files list into DocumentRecord entries. It skips the header fields and
 * per-entry fields it does not use, and reads everything else in a fixed order.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
  public static DocumentRecord[] ReadDocuments(BinaryReader reader)
  {
    // File header
    reader.ReadInt64();
    // The entry count sits between two skipped header fields. A value above int.MaxValue casts
    // negative and makes Enumerable.Range throw.
    var count = reader.ReadUInt32();
    reader.ReadUInt32();
    // Actual recents
    return Enumerable
      .Range(1, (int)count)
      .Select(_ =>
        {
          reader.ReadInt64();
          reader.ReadBoolean();
          return ReadNextFile(reader);
        })
      .ToArray();
  }
  private static DocumentRecord ReadNextFile(BinaryReader reader)
  {
    var location = reader.ReadString();
    var fileName = reader.ReadString();
    var lastModified = new DateTime(reader.ReadInt64());
    var timesOpened = reader.ReadInt32();
    var opened = reader.ReadString();
    var profile = reader.ReadString().Trim();
    return new DocumentRecord(location, fileName, lastModified, timesOpened, opened, profile);
  }
}
