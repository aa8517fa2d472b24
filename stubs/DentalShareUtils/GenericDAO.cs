// Stand-in for the maker's utility library: the base of the job store's data access objects.
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;

namespace DentalShareUtils
{
    public class GenericDAO<T, TId>
    {
        /// <summary>
        /// Saves or updates every item in one transaction.
        /// </summary>
        public virtual void Save(IList<T> items)
        {
            lock (HibernateUtil.SyncToken)
            {
                ISession session = HibernateUtil.Instance.OpenSession();
                try
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        foreach (T item in items)
                        {
                            session.SaveOrUpdate(item);
                        }
                        transaction.Commit();
                    }
                }
                finally
                {
                    HibernateUtil.Instance.CloseSession(session);
                }
            }
        }

        protected virtual IList<T> GetItemsWithCriteria(DetachedCriteria criteria)
        {
            lock (HibernateUtil.SyncToken)
            {
                ISession session = HibernateUtil.Instance.OpenSession();
                try
                {
                    return criteria.GetExecutableCriteria(session).List<T>();
                }
                finally
                {
                    HibernateUtil.Instance.CloseSession(session);
                }
            }
        }
    }
}
