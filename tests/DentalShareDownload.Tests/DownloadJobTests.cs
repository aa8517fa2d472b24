/*
 * Covers DownloadJob's state and progress texts, retry counting, mirror choice and the change
 * events forwarded from its details.
 */
using System;
using System.Collections.Generic;
using DentalShareCommunication.DentalShareWSv2;
using Xunit;

namespace DentalShareDownload.Tests;

public class DownloadJobTests
{
  private static DownloadJob Job(string[] mirrors = null)
  {
    return new DownloadJob(new uploadInfo { id = "u1", mirrors = mirrors }, "owner");
  }

  [Fact]
  public void StateTextShowsPendingCancelAndQueuedStates()
  {
    DownloadJob job = Job();
    job.State = DownloadState.Download;
    job.RequestCancel = true;
    // A pending cancel shows Cancel.. while downloading. Once the state is Canceled, the text is
    // Canceled.
    Assert.Equal("Cancel..", job.StateText);
    job.State = DownloadState.Canceled;
    Assert.Equal("Canceled", job.StateText);

    job.RequestCancel = false;
    // Queued, Wait and Retry all read as queued, and AutoQueued picks the label.
    foreach (DownloadState state in new[] { DownloadState.Queued, DownloadState.Wait, DownloadState.Retry })
    {
      job.State = state;
      job.AutoQueued = false;
      Assert.Equal("Queued", job.StateText);
      job.AutoQueued = true;
      Assert.Equal("Auto-Queued", job.StateText);
    }
  }

  [Fact]
  public void ProgressTextHidesFullProgressUntilTheChecksumIsThere()
  {
    DownloadJob job = Job();
    job.Progress = 0.5;
    Assert.Equal(0.5.ToString("P0"), job.ProgressText);
    // 0.995 would round to 100 % in P0, so without a checksum in the upload status the text is ? %
    // instead. A negative progress gives ? % even with a checksum.
    job.Progress = 0.995;
    Assert.Equal("? %", job.ProgressText);

    job.SetUploadStatus(new uploadStatus { checksum = "sum" });
    Assert.Equal(0.995.ToString("P0"), job.ProgressText);
    job.Progress = -1;
    Assert.Equal("? %", job.ProgressText);
  }

  [Fact]
  public void ResetRetryLevelKeepsTheRetryCount()
  {
    DownloadJob job = Job();
    // After two retries, ResetRetryLevel lowers only the level. The next retry returns level 1,
    // while RetryCount reaches 3 and RetryAt is the time given last.
    job.NextRetry(new DateTime(2026, 1, 1));
    job.NextRetry(new DateTime(2026, 1, 2));
    job.ResetRetryLevel();

    Assert.Equal(1, job.NextRetry(new DateTime(2026, 1, 3)));
    Assert.Equal(3, job.RetryCount);
    Assert.Equal(new DateTime(2026, 1, 3), job.RetryAt);
  }

  [Fact]
  public void SelectMirrorChecksTheMirrorsInUse()
  {
    Assert.Throws<IndexOutOfRangeException>(() => Job().SelectMirror(0, false));

    DownloadJob job = Job(new[] { "http://m1/", "http://m2/" });
    // Valid indexes follow the mirror list in use. With two uploadInfo mirrors, 2 is out of range,
    // but once details bring three content mirrors it is accepted. The flag sets RetryMaster.
    job.SelectMirror(1, true);
    Assert.Equal(1, job.UseMirror);
    Assert.True(job.RetryMaster);
    Assert.Throws<IndexOutOfRangeException>(() => job.SelectMirror(2, false));
    Assert.Throws<IndexOutOfRangeException>(() => job.SelectMirror(-1, false));

    job.SetDetails(new uploadDetails { contentMirrors = new[] { "http://c1/", "http://c2/", "http://c3/" } });
    job.SelectMirror(2, false);
    Assert.Equal(2, job.UseMirror);
  }

  [Fact]
  public void ForwardsADetailsChangeAsFileName()
  {
    DownloadJob job = Job();
    var details = new uploadDetails();
    job.SetDetails(details);
    var changed = new List<string>();
    job.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

    // Only the fileName change comes through, under the job's name FileName. The fileAes change
    // raises nothing on the job.
    details.fileName = "a.stl";
    details.fileAes = "key";

    Assert.Equal(new[] { "FileName" }, changed);
    Assert.Equal("a.stl", job.FileName);
  }
}
