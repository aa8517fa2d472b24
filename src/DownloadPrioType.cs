/*
 * NHibernate type storing DownloadPrio values as enum name strings, length 10.
 */
using NHibernate.Type;

namespace DentalShareDownload
{
	public class DownloadPrioType : EnumStringType
	{
		public DownloadPrioType()
			: base(typeof(DownloadPrio), 10)
		{
		}
	}
}
