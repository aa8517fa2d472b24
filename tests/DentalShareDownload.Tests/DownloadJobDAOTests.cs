/*
 * Saves a fixed set of jobs through DownloadJobDAO and checks lookups by owner and upload ID, the
 * values read back, and the filtered queries. Owner names carry a fresh Guid per test instance, so
 * jobs that other tests saved in the same store stay out of these results. SaveJobs covers each
 * mix of details, status and deleted state, plus one job of a second owner that shares an upload
 * ID.
 */
using System;
using System.Linq;
using DentalShareCommunication.DentalShareWSv2;
using Xunit;

namespace DentalShareDownload.Tests;

public class DownloadJobDAOTests
{
  private readonly string owner = "owner-" + Guid.NewGuid().ToString("N");
  private readonly string otherOwner = "other-" + Guid.NewGuid().ToString("N");
  private readonly DownloadJobDAO dao = new DownloadJobDAO();

  /// <summary>
  /// Midnight UTC of a day in one fixed month, so dates compare by day number alone.
  /// </summary>
  private static DateTime Day(int day)
  {
    return new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc);
  }

  /// <summary>
  /// The creation date is Day(createdDay). Details add three content mirrors beside the two mirrors
  /// of the uploadInfo. A status dates its modification one day after creation and carries the hold
  /// time, so holdTime only counts when status is true.
  /// </summary>
  private static DownloadJob Job(string owner, string id, int createdDay, bool details, bool status, DownloadState state = DownloadState.New, DateTime? holdTime = null)
  {
    var job = new DownloadJob(new uploadInfo { id = id, mirrors = new[] { "http://m1/", "http://m2/" }, uploadCreationDate = Day(createdDay) }, owner);
    if (details)
    {
      job.SetDetails(new uploadDetails { id = id, fileName = id + ".stl", fromUser = "sender", toUser = owner, contentMirrors = new[] { "http://c1/", "http://c2/", "http://c3/" }, originalLength = 42 });
    }
    if (status)
    {
      job.SetUploadStatus(new uploadStatus { id = id, checksum = "sum-" + id, fileLength = 40, uploadModifiedDate = Day(createdDay + 1), holdTimeNullable = holdTime });
    }
    job.State = state;
    return job;
  }

  private void SaveJobs()
  {
    DownloadJob complete = Job(owner, "complete", 10, true, true, DownloadState.Queued, Day(25));
    complete.Priority = DownloadPrio.High;
    dao.Save(new[]
    {
      complete,
      Job(owner, "early", 1, true, true),
      Job(owner, "noStatus", 20, true, false),
      Job(owner, "noDetails", 5, false, false),
      Job(owner, "deleted", 15, true, true, DownloadState.Deleted, Day(20)),
      Job(owner, "deletedNoStatus", 15, true, false, DownloadState.Deleted),
      Job(owner, "deletedNoDetails", 15, false, false, DownloadState.Deleted),
      Job(otherOwner, "complete", 10, true, true),
    });
  }

  private static string[] Ids(DownloadJob[] jobs)
  {
    return jobs.Select(j => j.UploadID).OrderBy(id => id).ToArray();
  }

  [Fact]
  public void FindsJobsByOwnerAndID()
  {
    SaveJobs();

    // Lookups key on owner and upload ID together: complete exists for both owners and early only
    // for the first. An unknown ID gives null rather than throwing.
    Assert.True(dao.Exists(owner, "complete"));
    Assert.True(dao.Exists(otherOwner, "complete"));
    Assert.False(dao.Exists(otherOwner, "early"));
    Assert.Equal(otherOwner, dao.FindJobByID(otherOwner, "complete").Owner);
    Assert.Null(dao.FindJobByID(owner, "unknown"));
  }

  [Fact]
  public void AJobReadBackKeepsItsValues()
  {
    SaveJobs();

    DownloadJob job = dao.FindJobByID(owner, "complete");
    Assert.Equal(DownloadState.Queued, job.State);
    Assert.Equal(DownloadPrio.High, job.Priority);
    Assert.Equal(Day(10), job.CreationDate);
    Assert.Equal("complete.stl", job.FileName);
    Assert.Equal("sender", job.FromUser);
    Assert.Equal(42, job.UploadDetails.originalLength);
    Assert.Equal("sum-complete", job.UploadStatus.checksum);
    Assert.Equal(40, job.UploadStatus.fileLength);
    Assert.Equal(Day(11), job.UploadStatus.uploadModifiedDate);
    Assert.Equal(Day(25), job.UploadStatus.holdTimeNullable);
    // Two detail mirrors come from the uploadInfo and three content mirrors from the details.
    Assert.Equal(2, job.DetailMirrors.Count);
    Assert.Equal(3, job.ContentMirrors.Count);
    Assert.Null(dao.FindJobByID(owner, "noDetails").UploadDetails);
  }

  [Fact]
  public void QueriesPickTheirJobsWithoutDeletedOnes()
  {
    SaveJobs();

    // noDetails and noStatus each lack a part and deleted jobs are left out, so only complete and
    // early count.
    Assert.Equal(new[] { "complete", "early" }, Ids(dao.FindJobsWithDetailsAndStatus(owner)));
    // The date drops early (created day 1) and keeps complete (day 10).
    Assert.Equal(new[] { "complete" }, Ids(dao.FindJobsWithDetailsAndStatus(owner, Day(5))));
    Assert.Equal(new[] { "noDetails" }, Ids(dao.FindJobsWithoutDetails(owner)));
    // noDetails, created on day 5 itself, still drops out, as does noStatus at day 20, so a job
    // dated on the bound does not pass.
    Assert.Empty(dao.FindJobsWithoutDetails(owner, Day(5)));
    Assert.Equal(new[] { "noStatus" }, Ids(dao.FindJobsWithoutStatus(owner)));
    Assert.Empty(dao.FindJobsWithoutStatus(owner, Day(20)));
    Assert.Equal(new[] { "deleted", "deletedNoDetails", "deletedNoStatus" }, Ids(dao.FindJobsByState(owner, DownloadState.Deleted)));
    // deleted has an earlier hold time but is Deleted. complete's hold at day 25 passes a bound of
    // day 30 but not of day 25 itself.
    Assert.Equal(new[] { "complete" }, Ids(dao.FindJobsHoldTimeBeforeNotDeleted(owner, Day(30))));
    Assert.Empty(dao.FindJobsHoldTimeBeforeNotDeleted(owner, Day(25)));
  }
}
