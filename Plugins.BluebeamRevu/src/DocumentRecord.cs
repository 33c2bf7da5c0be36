using System;

internal class DocumentRecord
{
  private readonly string directoryName;
  private readonly string fileName;
  private readonly DateTime lastWriteTimeUtc;
  private readonly int index;
  private readonly string title;
  private readonly string tag;
  public string DirectoryName => directoryName;
  public string FileName => fileName;
  public DateTime LastWriteTimeUtc => lastWriteTimeUtc;
  public int Index => index;
  public string Title => title;
  public string Tag => tag;
  /// <summary>
  /// Holds one recents entry; index carries the entry's open count as read from the file.
  /// </summary>
  public DocumentRecord(string directoryName, string fileName, DateTime lastWriteTimeUtc, int index, string title, string tag)
  {
    this.directoryName = directoryName;
    this.fileName = fileName;
    this.lastWriteTimeUtc = lastWriteTimeUtc;
    this.index = index;
    this.title = title;
    this.tag = tag;
  }
}
