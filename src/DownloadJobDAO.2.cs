/*
 * NHibernate data access for DownloadJob rows, with every query filtered to one owner. Exists runs
 * an HQL count in its own session under the shared HibernateUtil lock. The finders build detached
 * criteria and pass them through the GetItemsWithCriteria override, which removes duplicate roots
 * produced by joins. The three detail/status finders split an owner's non-deleted jobs into
 * disjoint sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalShareUtils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace DentalShareDownload
{
	public class DownloadJobDAO : GenericDAO<DownloadJob, long>
	{
        public bool Exists(string owner, string uploadID)
        {
            // The session is opened and closed inside the shared lock, so concurrent callers
            // serialize on HibernateUtil.SyncToken.
            lock (HibernateUtil.SyncToken)
            {
                ISession session = HibernateUtil.Instance.OpenSession();
                try
                {
                    return session.CreateQuery("SELECT COUNT(*) FROM DownloadJob WHERE owner = :owner AND uploadId = :uploadId")
                        .SetString("owner", owner)
                        .SetString("uploadId", uploadID)
                        .UniqueResult<long>() > 0;
                }
                catch (Exception e1)
                {
                    // Any query failure is rethrown as a generic Exception, with the original as
                    // the inner exception.
                    throw new Exception("Error getting item", e1);
                }
                finally
                {
                    HibernateUtil.Instance.CloseSession(session);
                }
            }
        }

        public DownloadJob FindJobByID(string owner, string uploadID)
        {
            DetachedCriteria criteria =   DetachedCriteria.For<DownloadJob>().Add(Restrictions.Eq("owner", owner)).Add(Restrictions.Eq("uploadId", uploadID));
            IList<DownloadJob> downloadJobs = GetItemsWithCriteria(criteria);

            if (downloadJobs.Count == 0) return null; // 0 or 1, not more because of primarykey uploadID
            
            return downloadJobs.FirstOrDefault();
        }

		/// <summary>
		/// Returns jobs with both details and status. A job with details but no status goes to
		/// FindJobsWithoutStatus, and one without details goes to FindJobsWithoutDetails, so with
		/// the same since each non-deleted job lands in exactly one of the three.
		/// </summary>
		public DownloadJob[] FindJobsWithDetailsAndStatus(string owner, DateTime? since = null)
		{
			DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
				.Add(Restrictions.Eq("owner", owner))
				.Add(Restrictions.IsNotNull("uploadDetails.fileNameField"))
				.Add(Restrictions.IsNotNull("uploadStatus.uploadModifiedDateField"))
				// If it's marked for delete we forget it now
				.Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)));
		    // since is converted to UTC before it is compared with creationDate, so an Unspecified
		    // value is treated as local time. The comparison is strictly greater.
		    if (since.HasValue) criteria.Add(Restrictions.Gt("creationDate", since.Value.ToUniversalTime()));
			return GetItemsWithCriteria(criteria).ToArray();
		}

		public DownloadJob[] FindJobsWithoutDetails(string owner, DateTime? since = null)
		{
			// There is no status condition here: a job without details is returned whatever its
			// status.
			DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
				.Add(Restrictions.Eq("owner", owner))
				.Add(Restrictions.IsNull("uploadDetails.fileNameField"))
				// If it's marked for delete we forget it now
				.Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)));
		    if (since.HasValue) criteria.Add(Restrictions.Gt("creationDate", since.Value.ToUniversalTime()));
			return GetItemsWithCriteria(criteria).ToArray();
		}

		public DownloadJob[] FindJobsWithoutStatus(string owner, DateTime? since = null)
		{
			DetachedCriteria criteria = DetachedCriteria.For<DownloadJob>()
				.Add(Restrictions.Eq("owner", owner))
				.Add(Restrictions.IsNotNull("uploadDetails.fileNameField"))
				.Add(Restrictions.IsNull("uploadStatus.uploadModifiedDateField"))
				// If it's marked for delete we forget it now
				.Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)));
		    if (since.HasValue) criteria.Add(Restrictions.Gt("creationDate", since.Value.ToUniversalTime()));
			return GetItemsWithCriteria(criteria).ToArray();
		}

		/// <summary>
		/// Unlike the other finders, this one does not exclude Deleted, so passing
		/// DownloadState.Deleted lists the jobs marked for deletion.
		/// </summary>
		internal DownloadJob[] FindJobsByState(string owner, DownloadState state)
		{
			var criteria = DetachedCriteria.For<DownloadJob>()
				.Add(Restrictions.Eq("owner", owner))
				.Add(Restrictions.Eq("_state", state));

			return GetItemsWithCriteria(criteria).ToArray();
		}

		internal DownloadJob[] FindJobsHoldTimeBeforeNotDeleted(string owner, DateTime before)
		{
			var criteria = DetachedCriteria.For<DownloadJob>()
				.Add(Restrictions.Eq("owner", owner))
				.Add(Restrictions.Not(Restrictions.Eq("_state", DownloadState.Deleted)))
				.Add(Restrictions.Lt("uploadStatus.holdTimeNullable", before));

			return GetItemsWithCriteria(criteria).ToArray();
		}

		protected override IList<DownloadJob> GetItemsWithCriteria(DetachedCriteria criteria)
		{
			// because a criteria may result in multiple entries because of join, note that we query in batches of 100 results
			// which means that e.g. query of 99 entries may result in 50 distinct entries, but 101 of denormalized entries,
			// we avoid this by setting DistinctRootEntityResultTransformer:
			return base.GetItemsWithCriteria(criteria.SetResultTransformer(new DistinctRootEntityResultTransformer()));
		}
	}
}
