/*
 * Records, per owner and server address, the covered period from Since to Until, plus a database
 * id that is assigned only once. Two ranges are equal when owner and address match, whatever their
 * times, and the hash code follows the same rule.
 */
using System;

namespace DentalShareDownload
{
    public class KnownRange
    {
        /// <summary>
        /// 0 means the range has not been stored yet; HasDBID tests for this.
        /// </summary>
        private long dbid = 0;

        public string Owner { get; private set; }
        public string Address { get; private set; }
        public DateTime Since { get; set; }
        public DateTime Until { get; set; }

        private KnownRange() { }

        public KnownRange(string owner, string address, DateTime since, DateTime until)
        {
            if (string.IsNullOrEmpty(owner))
                throw new ArgumentNullException("owner");
            if (string.IsNullOrEmpty(address))
                throw new ArgumentNullException("address");
            // Equal since and until values are allowed; only an inverted range throws.
            if (since > until)
                throw new ArgumentOutOfRangeException("since > until");

            this.Owner = owner;
            this.Address = address;
            this.Since = since;
            this.Until = until;
        }

        internal bool HasDBID
        {
            get { return (dbid != 0); }
        }

        internal long DBID
        {
            get { return dbid; }
            // The id can be set once. Setting the same value again is ignored, and any other value
            // throws.
            set { if (!HasDBID) dbid = value; else if (dbid != value)throw new InvalidOperationException("DBID cannot be modified"); }
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            // Requires the exact same type, so an instance of a subclass never equals a base
            // instance.
            if (!this.GetType().Equals((obj.GetType())))
                return false;

            KnownRange that = (KnownRange)obj;

            return (this.Owner == that.Owner && this.Address == that.Address);
        }

        public override int GetHashCode()
        {
            // Owner and address are folded in with a factor of 101; a null or empty field adds
            // nothing.
            int retval = String.Empty.GetHashCode();

            retval *= 101;
            if (!string.IsNullOrEmpty(this.Owner))
                retval += this.Owner.GetHashCode();
            retval *= 101;
            if (!string.IsNullOrEmpty(this.Address))
                retval += this.Address.GetHashCode();

            return retval;
        }
    }
}
