/*
 * Indexes download jobs by upload id while grouping them by file name and sender, so callers can
 * find every job for the same file from the same user. FileFromUser is the group key, and as a
 * Tuple it compares by both strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalShareUtils;

namespace DentalShareDownload;

public class FileFromUser : Tuple<string, string>
{
  public FileFromUser(string filename, string fromUser) : base(filename, fromUser)
  {
  }

  public FileFromUser(DownloadJob job) : this(job.UploadDetails.fileName, job.UploadDetails.fromUser)
  {
  }

  public string Filename => Item1;
  public string FromUser => Item2;
  public override string ToString()
  {
    return FromUser + ":" + Filename;
  }
}

/// <summary>
/// Manages a DownloadJob collection with a unique uploadID but grouped by filename and senderID
/// </summary>
public class DownloadJobList : GroupIndexedCollection<DownloadJob, string, FileFromUser>
{
  public DownloadJobList()
    : base(GetUniqueKey, GetGroupKey)
  {
  }

  public DownloadJobList(IEnumerable<DownloadJob> items)
    : base(GetUniqueKey, GetGroupKey)
  {
    foreach (DownloadJob job in items) { this.Add(job); }
  }

  private static string GetUniqueKey(DownloadJob job)
  {
    return job.UploadID;
  }

  /// <summary>
  /// Reads job.UploadDetails, so any job added here needs its details set first.
  /// </summary>
  private static FileFromUser GetGroupKey(DownloadJob job)
  {
    return new FileFromUser(job);
  }

  public bool ContainsFilesFromUser(string filename, string fromUser)
  {
    return base.ContainsGroup(new FileFromUser(filename, fromUser));
  }

  public bool ContainsFileFromUser(FileFromUser key)
  {
    return base.ContainsGroup(key);
  }

  public IList<DownloadJob> FindFilesFromUser(string filename, string fromUser)
  {
    return FindFilesFromUser(new FileFromUser(filename, fromUser));
  }

  /// <summary>
  /// Returns a copy of the group as an array, or an empty array when the key is unknown, never
  /// null.
  /// </summary>
  public IList<DownloadJob> FindFilesFromUser(FileFromUser key)
  {
    if (base.ContainsGroup(key)) { return base[key].ToArray(); }
    return new DownloadJob[0];
  }
}
