/*
 * Checks that DownloadJobList groups jobs by file name and sender in the order they were added,
 * and drops a group once its last job is removed.
 */
using System;
using DentalShareCommunication.DentalShareWSv2;
using Xunit;

namespace DentalShareDownload.Tests;

public class DownloadJobListTests
{
  private static DownloadJob Job(string id, string fileName, string fromUser)
  {
    var job = new DownloadJob(new uploadInfo { id = id }, "owner");
    job.SetDetails(new uploadDetails { id = id, fileName = fileName, fromUser = fromUser });
    return job;
  }

  [Fact]
  public void GroupsUploadsOfOneFileFromOneSender()
  {
    DownloadJob first = Job("u1", "a.stl", "bob"), second = Job("u2", "a.stl", "bob");
    var jobs = new DownloadJobList(new[] { first, second, Job("u3", "a.stl", "eve") });

    Assert.True(jobs.ContainsFilesFromUser("a.stl", "bob"));
    Assert.Equal(new[] { first, second }, jobs.FindFilesFromUser("a.stl", "bob"));
    Assert.Empty(jobs.FindFilesFromUser("b.stl", "bob"));
    // A new file and sender with the used ID u1 still throws, so IDs stay unique across groups.
    Assert.Throws<ArgumentException>(() => jobs.Add(Job("u1", "c.stl", "bob")));

    jobs.Remove(first);
    jobs.Remove(second);
    Assert.False(jobs.ContainsFilesFromUser("a.stl", "bob"));
    Assert.Single(jobs);
  }
}
