/*
 * Collection of download jobs, indexed uniquely by UploadID and grouped by file name and sender.
 */
using System.Collections.Generic;
using System.Linq;
using DentalShareUtils;

namespace DentalShareDownload
{
	public class DownloadJobList : GroupIndexedCollection<DownloadJob, string, FileFromUser>
	{
		public DownloadJobList() : base(GetUniqueKey, GetGroupKey)
		{
		}

		public DownloadJobList(IEnumerable<DownloadJob> items) : base(GetUniqueKey, GetGroupKey)
		{
			foreach (var item in items)
			{
				Add(item);
			}
		}

		private static string GetUniqueKey(DownloadJob job)
		{
			return job.UploadID;
		}

		private static FileFromUser GetGroupKey(DownloadJob job)
		{
			// A new FileFromUser is built on each call. Lookups still match because tuple equality
			// compares the two strings, not the instance.
			return new FileFromUser(job);
		}

        public bool ContainsFilesFromUser(string filename, string fromUser)
        {
            return ContainsGroup(new FileFromUser(filename, fromUser));
        }

        public bool ContainsFileFromUser(FileFromUser key)
        {
            return ContainsGroup(key);
        }

        public IList<DownloadJob> FindFilesFromUser(string filename, string fromUser)
        {
            return FindFilesFromUser(new FileFromUser(filename, fromUser));
        }

        public IList<DownloadJob> FindFilesFromUser(FileFromUser key)
        {
            if (ContainsGroup(key))
            {
                // ToArray returns a copy, so changing the result leaves the group untouched. A
                // missing group yields an empty array instead of null.
                return this[key].ToArray();
            }
            return new DownloadJob[0];
        }
    }
}
