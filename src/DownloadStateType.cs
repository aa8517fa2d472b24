/*
 * NHibernate type storing DownloadState values as enum name strings, length 10.
 */
using NHibernate.Type;

namespace DentalShareDownload
{
	public class DownloadStateType : EnumStringType
	{
		public DownloadStateType()
			: base(typeof(DownloadState), 10)
		{
		}
	}
}
