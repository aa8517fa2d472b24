/*
 * Holds a date range for each owner and server address, persisted through an NHibernate-backed
 * DAO. Equality and hashing use only Owner and Address. KnownRangeDAO.Save looks up each item
 * without an ID by that pair and copies the stored ID onto it before calling the base save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Collections;
using DentalShareUtils;
using NHibernate.Criterion;

namespace DentalShareDownload
{
	public class KnownRange
	{
		long dbid;

		public string Owner { get; private set; }
		public string Address { get; private set; }

		public DateTime Since { get; set; }
		public DateTime Until { get; set; }

		private KnownRange()
		{
		}

		public KnownRange(string owner, string address, DateTime since, DateTime until)
		{
			if (string.IsNullOrEmpty(owner))
				throw new ArgumentNullException("owner");
			if (string.IsNullOrEmpty(address))
				throw new ArgumentNullException("address");
			if (since > until)
				throw new ArgumentOutOfRangeException("since > until");

			Owner = owner;
			Address = address;
			Since = since;
			Until = until;
		}

		internal bool HasDBID
		{
			get { return dbid != 0; }
		}

		/// <summary>
		/// Zero means no ID, so the ID can be set once. Setting the same value again is ignored;
		/// setting a different value throws.
		/// </summary>
		internal long DBID
		{
			get { return dbid; }

			set
			{
				if (this.HasDBID)
				{
					if (dbid != value)
						throw new InvalidOperationException("DBID cannot be modified");
					return;
				}

				dbid = value;
			}
		}

		/// <summary>
		/// Since and Until are ignored, so two ranges for the same owner and address are equal
		/// whatever their dates.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (!this.GetType().Equals(obj.GetType()))
				return false;

			KnownRange p = (KnownRange)obj;

			return (this.Owner == p.Owner && this.Address == p.Address);
		}

		public override int GetHashCode()
		{
			// Starts from the empty string's hash, multiplies by 101 and adds Owner's hash, then
			// multiplies by 101 again and adds Address's hash. A null or empty part adds nothing,
			// and overflow wraps.
			int hs = string.Empty.GetHashCode();
			hs *= 101;
			if (!string.IsNullOrEmpty(this.Owner))
				hs += this.Owner.GetHashCode();
			hs *= 101;
			if (!string.IsNullOrEmpty(this.Address))
				hs += this.Address.GetHashCode();
			return hs;
		}

	}

	public class KnownRangeDAO : GenericDAO<KnownRange, long>
	{
		public override void Save(IList<KnownRange> items)
		{
			foreach (KnownRange i in items)
			{
				CheckDBID(i);
			}

			base.Save(items);
		}

		/// <summary>
		/// Only items without an ID are looked up. A stored range with the same owner and address
		/// lends its ID, so the item maps to that row.
		/// </summary>
		private void CheckDBID(KnownRange item)
		{
			if (!item.HasDBID)
			{
				KnownRange e = this.Find(item.Owner, item.Address);
				if (e != null)
				{
					item.DBID = e.DBID;
				}
			}
		}

		public KnownRange Find(string owner, string address)
		{
			DetachedCriteria criteria =
				DetachedCriteria.For<KnownRange>().Add(
					NHibernate.Criterion.Restrictions.Eq("Owner", owner)).Add(
					NHibernate.Criterion.Restrictions.Eq("Address", address));

			IList<KnownRange> list = GetItemsWithCriteria(criteria);

			if (list.Count == 0)
				return null;

			// With several matching rows, the first one returned is used.
			return list.FirstOrDefault();
		}

	}

}
