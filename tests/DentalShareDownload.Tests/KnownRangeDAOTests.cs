/*
 * Checks that KnownRangeDAO.Save updates the existing row for the same owner and address instead
 * of adding a second one.
 */
using System;
using DentalShareUtils;
using Xunit;

namespace DentalShareDownload.Tests;

public class KnownRangeDAOTests
{
  [Fact]
  public void SavingAKnownOwnerAndAddressUpdatesItsRow()
  {
    // A fresh owner per run keeps rows left by earlier runs out of Find and the count.
    string owner = "owner-" + Guid.NewGuid().ToString("N");
    var dao = new KnownRangeDAO();
    dao.Save(new[] { new KnownRange(owner, "host:8080", new DateTime(2026, 1, 1), new DateTime(2026, 1, 2)) });
    dao.Save(new[] { new KnownRange(owner, "host:8080", new DateTime(2026, 2, 1), new DateTime(2026, 2, 2)) });

    KnownRange found = dao.Find(owner, "host:8080");
    Assert.Equal(new DateTime(2026, 2, 1), found.Since);
    Assert.Equal(new DateTime(2026, 2, 2), found.Until);
    Assert.Null(dao.Find(owner, "other:8080"));
    // Counts the owner's rows through a raw session under the shared lock, expecting exactly one.
    lock (HibernateUtil.SyncToken)
    {
      using (var session = HibernateUtil.Instance.OpenSession())
      {
        Assert.Equal(1L, session.CreateQuery("SELECT COUNT(*) FROM KnownRange WHERE Owner = :owner").SetString("owner", owner).UniqueResult<long>());
      }
    }
  }
}
