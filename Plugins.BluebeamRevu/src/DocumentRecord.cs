/*
 * Immutable holder for one recent-document entry: the constructor copies six values into readonly
 * fields, each exposed through a read-only property, so a record never changes after it is built.
 */
using System;

internal class DocumentRecord
{
  private readonly string directoryName;
  private readonly string fileName;
  /// <summary>
  /// The retriever uses this to pick the newest among records that share a file name without
  /// extension.
  /// </summary>
  private readonly DateTime lastWriteTimeUtc;
  private readonly int timesOpened;
  private readonly string title;
  private readonly string profile;
  public string DirectoryName => directoryName;
  public string FileName => fileName;
  public DateTime LastWriteTimeUtc => lastWriteTimeUtc;
  public int TimesOpened => timesOpened;
  public string Title => title;
  public string Profile => profile;
  /// <summary>
  /// Holds one recents entry as read from the file.
  /// </summary>
  public DocumentRecord(string directoryName, string fileName, DateTime lastWriteTimeUtc, int timesOpened, string title, string profile)
  {
    this.directoryName = directoryName;
    this.fileName = fileName;
    this.lastWriteTimeUtc = lastWriteTimeUtc;
    this.timesOpened = timesOpened;
    this.title = title;
    this.profile = profile;
  }
}
