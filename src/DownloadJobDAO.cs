using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using DentalShareUtils;

namespace DentalShareDownload;

/// <summary>
/// Criteria use mapped member names, so they must match the mapping of DownloadJob.
/// </summary>
public class DownloadJobDAO :GenericDAO<DownloadJob, long>
{

  public bool Exists(string owner, string uploadID)
  {
    // Sessions are used one call at a time under SyncToken. Each call opens its own session and
    // closes it in finally, even on failure.
    lock (DentalShareUtils.HibernateUtil.SyncToken)
    {
      ISession session = DentalShareUtils.HibernateUtil.Instance.OpenSession();
      try
      {
        IQuery query = session.CreateQuery("SELECT COUNT(*) FROM DownloadJob WHERE owner = :owner AND uploadId = :uploadId");
        query.SetString("owner", owner);
        query.SetString("uploadId", uploadID);
        return query.UniqueResult<long>() > 0;
      }
      catch (Exception ex)
      {
        // Any failure is rethrown with the original as InnerException.
        throw new Exception("Error getting item", ex);
      }
      finally
      {
        DentalShareUtils.HibernateUtil.Instance.CloseSession(session);
      }
    }
  }

  /// <summary>
  /// Retrieves the job of the given owner with the specified upload id.
  /// </summary>
  /// <param name="uploadID">The upload id of the job to be retrieved.</param>
  /// <returns>The job with the specified id. If not found, <c>null</c> is returned.</returns>
  public DownloadJob FindJobByID(string owner, string uploadID)
  {
    DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
        .Add(Restrictions.Eq("owner", owner))
        .Add(Restrictions.Eq("uploadId", uploadID));

    IList<DownloadJob> jobs = GetItemsWithCriteria(criteria);
    // If several rows match, the first one returned is used.
    if (jobs.Count == 0) return null;
    return jobs.FirstOrDefault();
  }

  public DownloadJob[] FindJobsWithDetailsAndStatus(string owner, DateTime? since = null)
  {
    // Only jobs with both details and status, excluding Deleted ones.
    DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
        .Add(Restrictions.Eq("owner", owner))
        .Add(Restrictions.IsNotNull("uploadDetails.fileNameField"))  // IsNot... and Lt both are a left join of the subject, or it wont be found
        .Add(Restrictions.IsNotNull("uploadStatus.uploadModifiedDateField"))
        .Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)));

    if (since.HasValue)
    {
      // creationDate is compared as UTC, so a local since is converted first. The comparison is
      // strict, so a job created exactly at since is left out.
      criteria.Add(Restrictions.Gt("creationDate", since.Value.ToUniversalTime()));
    }

    return GetItemsWithCriteria(criteria).ToArray();
  }

  public DownloadJob[] FindJobsWithoutDetails(string owner, DateTime? since = null)
  {
    // Jobs still lacking details, whether or not they have a status.
    DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
        .Add(Restrictions.Eq("owner", owner))
        .Add(Restrictions.IsNull("uploadDetails.fileNameField"))  // IsNot... and Lt both are a left join of the subject, or it wont be found
        .Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)));

    if (since.HasValue)
    {
      criteria.Add(Restrictions.Gt("creationDate", since.Value.ToUniversalTime()));
    }

    return GetItemsWithCriteria(criteria).ToArray();
  }

  public DownloadJob[] FindJobsWithoutStatus(string owner, DateTime? since = null)
  {
    DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
        .Add(Restrictions.Eq("owner", owner))
        .Add(Restrictions.IsNotNull("uploadDetails.fileNameField"))
        .Add(Restrictions.IsNull("uploadStatus.uploadModifiedDateField"))  // IsNot... and Lt both are a left join of the subject, or it wont be found
        .Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)));

    if (since.HasValue)
    {
      criteria.Add(Restrictions.Gt("creationDate", since.Value.ToUniversalTime()));
    }

    return GetItemsWithCriteria(criteria).ToArray();
  }

  internal DownloadJob[] FindJobsByState(string owner, DownloadState state)
  {
    // Unlike the other queries this one includes Deleted jobs when Deleted is asked for.
    DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
        .Add(Restrictions.Eq("owner", owner))
        .Add(Restrictions.Eq("_state", state));

    return GetItemsWithCriteria(criteria).ToArray();
  }

  internal DownloadJob[] FindJobsHoldTimeBeforeNotDeleted(string owner, DateTime before)
  {
    // Jobs without a status or hold time hold NULL there, and Lt never matches NULL, so they are
    // not returned.
    DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
        .Add(Restrictions.Eq("owner", owner))
        .Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)))
        .Add(Restrictions.Lt("uploadStatus.holdTimeNullable", before));  // IsNot... and Lt both are a left join of the subject, or it wont be found

    return GetItemsWithCriteria(criteria).ToArray();
  }

  /// <summary>
  /// Executes a query criteria and returns the result. Used internally 
  /// for implementing custom query functions.
  /// </summary>
  /// <param name="criteria">An NHibernate query object.</param>
  /// <returns>Results of the requested query searching for <see cref="DownloadJob"/> objects.</returns>
  protected override IList<DownloadJob> GetItemsWithCriteria(DetachedCriteria criteria)
  {
    // Joins to details and status can return a job once per joined row; this collapses those
    // duplicates in memory.
    criteria.SetResultTransformer(new DistinctRootEntityResultTransformer());
    return base.GetItemsWithCriteria(criteria);
  }

}

public class DownloadStateType : NHibernate.Type.EnumStringType
{
  /// <summary>
  /// The enum is stored as its name in a column of length 10, so member names must fit in 10
  /// characters.
  /// </summary>
  public DownloadStateType() : base(typeof(DownloadState), 10)
  {
  }
}

public class DownloadPrioType : NHibernate.Type.EnumStringType
{
  public DownloadPrioType() : base(typeof(DownloadPrio), 10)
  {
  }
}
