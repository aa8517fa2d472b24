/*
 * Stores KnownRange rows and links incoming ranges to stored ones by owner and address.
 */
using System.Collections.Generic;
using System.Linq;
using DentalShareUtils;
using NHibernate.Criterion;

namespace DentalShareDownload
{
    public class KnownRangeDAO : GenericDAO<KnownRange, long>
    {

        /// <summary>
        /// Before the base save, each range without a database id takes the id of the stored range
        /// with the same owner and address, if there is one, so it is saved under that existing id.
        /// </summary>
        public override void Save(IList<KnownRange> items)
        {
            foreach (var item in items)
                CheckDBID(item);
            base.Save(items);
        }

        private void CheckDBID(KnownRange item)
        {
            if (!item.HasDBID)
            {
                var found = Find(item.Owner, item.Address);
                if (found != null)
                    item.DBID = found.DBID;
            }
        }

        /// <summary>
        /// Returns null when no stored range matches, otherwise the first match.
        /// </summary>
        public KnownRange Find(string owner, string address)
        {
            var criteria = DetachedCriteria.For<KnownRange>()
                .Add(Restrictions.Eq("Owner", owner))
                .Add(Restrictions.Eq("Address", address));

            var items = GetItemsWithCriteria(criteria);
            if (items.Count == 0)
                return null;
            else
                return items.FirstOrDefault();
        }

    }
}
