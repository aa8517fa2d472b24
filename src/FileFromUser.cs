/*
 * Immutable pair of file name and sender used as a group key. Tuple supplies equality and the hash
 * code from both strings.
 */
using System;

namespace DentalShareDownload
{
    public class FileFromUser : Tuple<string, string>
    {
        /// <summary>
        /// This type is not IStateAble! (for groupIndexedCollection keys must have immutable hashcode)
        /// </summary>
        public FileFromUser(string filename, string fromUser) : base(filename, fromUser)
        {
        }

        public FileFromUser(DownloadJob job) : this(job.UploadDetails.fileName, job.UploadDetails.fromUser)
        {
        }

        public string Filename
        {
            get { return base.Item1; }
        }

        public string FromUser
        {
            get { return base.Item2; }
        }

        public override string ToString()
        {
            // Sender comes first: Filename "a.stl" and FromUser "u1" give "u1:a.stl".
            return FromUser + ":" + Filename;
        }
    }
}
