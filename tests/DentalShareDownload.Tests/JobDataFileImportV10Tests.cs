/*
 * Round-trip tests for JobDataFileImportV10, which write a download job or a file info to a file
 * in a per-instance temp folder, read it back and compare fields. Info fills shared sample values
 * into whichever fileInfo or subclass it is given. Dispose deletes the folder with its contents
 * after each test.
 */
using System;
using System.IO;
using DentalShareCommunication.DentalShareWS;
using Xunit;

namespace DentalShareDownload.Tests;

public class JobDataFileImportV10Tests : IDisposable
{
  private readonly string folder = Directory.CreateTempSubdirectory("v10jobs").FullName;

  public void Dispose()
  {
    Directory.Delete(folder, true);
  }

  private static fileInfo Info(fileInfo info)
  {
    info.id = "u1";
    info.fileName = "a.stl";
    // A length above Int32.MaxValue, so the round trip must keep the full 64-bit value.
    info.fileLength = 1234567890123;
    info.uploadModifiedDate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
    info.holdTimeSpecified = true;
    info.mirrors = new[] { "http://m1/", "http://m2/" };
    return info;
  }

  [Fact]
  public void SaveJobAndLoadJobKeepTheValues()
  {
    var job = new V10.DownloadJob(Info(new fileInfo()));
    job.State = DownloadState.Finished;
    job.Priority = DownloadPrio.High;
    job.Progress = 0.25;
    // After NextRetry with a Local-kind time, the loaded job must report RetryCount 1 and the same
    // RetryAt, still with Local kind.
    job.NextRetry(new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local));
    string file = Path.Combine(folder, "u1.jobinfo");

    JobDataFileImportV10.SaveJob(job, file);
    V10.DownloadJob read = JobDataFileImportV10.LoadJob(file);

    // The saved file is text that holds the state as its enum name.
    Assert.Contains("<_state>Finished</_state>", File.ReadAllText(file));
    Assert.Equal(DownloadState.Finished, read.State);
    Assert.Equal(DownloadPrio.High, read.Priority);
    Assert.Equal(0.25, read.Progress);
    Assert.Equal(1, read.RetryCount);
    Assert.Equal(job.RetryAt, read.RetryAt);
    Assert.Equal(DateTimeKind.Local, read.RetryAt.Kind);
    Assert.Equal(1234567890123, read.FileInfo.fileLength);
    Assert.Equal(new[] { "http://m1/", "http://m2/" }, read.FileInfo.mirrors);
  }

  [Fact]
  public void SaveInfoAndLoadInfoKeepTheValuesAndTheType()
  {
    string file = Path.Combine(folder, "u1.fileinfo");

    JobDataFileImportV10.SaveInfo(Info(new extendedFileInfo()), file);
    fileInfo read = JobDataFileImportV10.LoadInfo(file);

    // The concrete subclass survives saving, even though LoadInfo is declared to return fileInfo.
    Assert.IsType<extendedFileInfo>(read);
    Assert.Equal("a.stl", read.fileName);
    Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), read.uploadModifiedDate);
    Assert.Equal(DateTimeKind.Utc, read.uploadModifiedDate.Kind);
    Assert.True(read.holdTimeSpecified);
    // checksum was never set by Info, so it must stay null after loading.
    Assert.Null(read.checksum);
  }
}
