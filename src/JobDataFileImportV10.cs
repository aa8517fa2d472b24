/*
 * Imports download jobs kept by an older client in a per-owner directory into the database, then
 * renames the directory so that a later call finds nothing to import. ReadOldJobs pairs each
 * .fileinfo file with its .jobinfo and .done companions. ReadJobs converts the results through
 * ConvertOldJob into new DownloadJob objects and keeps one job per UploadID. ReadLastChangeFiles
 * turns the *-allfiles.last files into KnownRange entries. ImportOldData then drops jobs the
 * DownloadJobDAO already knows and saves the rest together with the ranges. The XStream
 * serializers are static, built lazily and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using System.Windows;
using DentalShareCommunication;
using DentalShareCommunication.DentalShareWS;
using DentalShareCommunication.DentalShareWSv2;
using DentalShareUtils;
using Alphaleonis.Win32.Filesystem;

using V10D = DentalShareDownload.V10;

namespace DentalShareDownload
{
    public class JobDataFileImportV10
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Number of days added to uploadModifiedDate to give the hold time when a converted job
        /// has no holdTime; ConvertOldJob uses it.
        /// </summary>
        private const int STANDARD_SERVER_HOLDTIME_DAYS = 30;

        /// <summary>
        /// Returns the number of jobs newly saved for owner. It returns 0 when the directory is
        /// absent or when any step throws. After a failure the directory stays in place, so a later
        /// call retries, and jobs saved by the earlier partial run are then counted as skipped.
        /// </summary>
        public int ImportOldData(string owner, string jobdatadir)
        {
            try
            {
                if (!Directory.Exists(jobdatadir))
                    return 0;

                DownloadJobList jobList = ReadJobs(jobdatadir, owner);
                var lastChangeFileRanges = ReadLastChangeFiles(jobdatadir, owner);

                var djDAO = new DownloadJobDAO();

                var skipCount = 0;
                // Loops over a snapshot array so that removing known jobs from jobList does not
                // disturb the loop.
                foreach (var djob in jobList.ToArray())
                {
                    if (djDAO.Exists(owner, djob.UploadID))
                    {
                        jobList.Remove(djob);
                        skipCount++;
                    }
                }
                if (skipCount > 0)
                    log.Info("Skipping " + skipCount.ToString() + " already known jobs");

                log.InfoFormat("Saving {0} jobs for {1}", jobList.Count, owner);
                djDAO.Save(jobList.ToArray());

                if (lastChangeFileRanges.Count > 0)
                {
                    new KnownRangeDAO().Save(lastChangeFileRanges);
                }

                log.InfoFormat("{0} jobs saved for {1}", jobList.Count, owner);

  				// The rename is the last step, and it makes the Directory.Exists check fail next
  				// time, so each directory is imported once. The suffix is the current local time
  				// in year-month-day.hour-minute-second form. If an earlier step throws, the rename
  				// does not happen.
  				Directory.Move(jobdatadir, jobdatadir + ".imported." + DateTime.Now.ToString("yyyy-MM-dd.HH-mm-ss"));

                return jobList.Count;
            }
            catch (Exception ex)
            {
                log.Error("LoadOldJobList failed !", ex);
                return 0;
            }
  
        }

        /// <summary>
        /// Builds the new job list. Old jobs are sorted by uploadModifiedDate in ascending order,
        /// so when two share an UploadID the later-modified one comes last and replaces the earlier
        /// one. A warning is logged only when their file name, sender or recipient differ.
        /// </summary>
        private DownloadJobList ReadJobs(string jobdatadir, string owner)
        {
            log.Info("Start ReadJobs for " + owner);

            var oldJobList = ReadOldJobs(jobdatadir);
            log.InfoFormat("{0} jobs read from {1}", oldJobList.Count, jobdatadir);
            oldJobList = oldJobList.OrderBy(i => i.FileInfo.uploadModifiedDate).ToList();

            var jobList = new DownloadJobList();

            log.Info("Converting " + oldJobList.Count.ToString() + " jobs for " + owner);
            foreach (var ojob in oldJobList)
            {
                var newjob = ConvertOldJob(ojob, owner);

                if (jobList.ContainsKey(newjob.UploadID))
                {
                    var oldjob = jobList[newjob.UploadID];
                    if (newjob.FileName != oldjob.FileName || newjob.FromUser != oldjob.FromUser || newjob.ToUser != oldjob.ToUser)
                        log.WarnFormat("Different Uploads with same ID {0} : {1} ({2} -> {3}), {4} ({5} -> {6})", newjob.UploadID, newjob.FileName, newjob.FromUser, newjob.ToUser, oldjob.FileName, oldjob.FromUser, oldjob.ToUser);
                    jobList.Remove(oldjob);
                }

                App.CancelIfOlderChangedDownloadJob(newjob, jobList);

                // DownloadState values are compared by their order. An unfinished job with no
                // cancel request that has moved past New, and is auto-queued or has Auto priority,
                // is reset to New. A job with RequestCancel set becomes Canceled whenever its
                // state is below Deleted.
                if (newjob.State < DownloadState.Finished && !newjob.RequestCancel)
                {
                    if (newjob.State > DownloadState.New && (newjob.AutoQueued || DownloadPrio.Auto == newjob.Priority))
                        newjob.State = DownloadState.New;
                }
                else if (newjob.RequestCancel && newjob.State < DownloadState.Deleted)
                    newjob.State = DownloadState.Canceled;

                jobList.Add(newjob);
            }

            log.InfoFormat("{0} jobs converted for {1}", oldJobList.Count, owner);

            return jobList;
        }

        /// <summary>
        /// Reads one job for each *.fileinfo file and uses the .jobinfo and .done files with the
        /// same base name, for example abc.fileinfo, abc.jobinfo and abc.done. Data from the
        /// .fileinfo file is merged over the FileInfo stored inside the .jobinfo file.
        /// </summary>
        private List<V10D.DownloadJob> ReadOldJobs(string jobdatadir)
        {
            var jobList = new List<V10D.DownloadJob>();

            foreach (var datafile in Directory.GetFiles(jobdatadir, "*.fileinfo"))
            {
                DentalShareCommunication.DentalShareWS.fileInfo fileInfo = null;
                V10D.DownloadJob job = null;

                try
                {
                    fileInfo = LoadInfo(datafile);
                }
                catch (Exception ex)
                {
                    string title = "fileInfo Load failed, skipping ";

                    log.Error(title + datafile, ex);
                    ((App)App.Current).AddLogMessage(title + Path.GetFileName(jobdatadir) + "\\" + Path.GetFileName(datafile));
                }

                // If both files load, the job comes from .jobinfo and is updated with the
                // .fileinfo data. If only .jobinfo loads, its own FileInfo is used. If only
                // .fileinfo loads, a new job is built from it. If neither loads, the entry is
                // skipped. An ID mismatch in UpdateFileInfoV10 throws and also lands in the catch,
                // which then rebuilds the job from .fileinfo.
                var jobInfoFile = Path.Combine(jobdatadir, Path.GetFileNameWithoutExtension(datafile) + ".jobinfo");
                if (File.Exists(jobInfoFile))
                {
                    try
                    {
                        job = LoadJob(jobInfoFile);

                        if (fileInfo != null)
                            UpdateFileInfoV10(job.FileInfo, fileInfo);
                        else
                        {
                            log.Warn("Fallback to DownloadJobInfo " + jobInfoFile);
                            fileInfo = job.FileInfo;
                        }

                    }
                    catch (Exception ex)
                    {
                        string title = "DownloadJobInfo Load failed " + ((fileInfo != null) ? ", re-creating " : "too: ");

                        log.Error(title + jobInfoFile, ex);
                        ((App)App.Current).AddLogMessage(title + Path.GetFileName(jobdatadir) + "\\" + Path.GetFileName(jobInfoFile));

                        if (fileInfo != null)
                            job = new V10D.DownloadJob(fileInfo);
                        else
                            continue;
                    }
                }
                else if (fileInfo != null)
                    job = new V10D.DownloadJob(fileInfo);
                else
                    continue;

                // A .done marker overrides whatever state was loaded and marks the job as fully
                // downloaded.
                var doneFile = Path.Combine(jobdatadir, Path.GetFileNameWithoutExtension(datafile) + ".done");
                if (File.Exists(doneFile))
                {
                    job.State = DownloadState.Finished;
                    job.Progress = 1.0;
                }

                jobList.Add(job);
            }

            return jobList;
        }

        /// <summary>
        /// Maps the V1 fileInfo of an old job onto the v2 uploadInfo, uploadDetails, uploadStatus
        /// and uploadIps objects, and builds a DownloadJob for owner from them. Mirror URLs lose
        /// the '/backend/ws/exoshare' segment, so 'x/backend/ws/exoshare' becomes 'x'. A null
        /// mirror list stays null.
        /// </summary>
        private DownloadJob ConvertOldJob(V10D.DownloadJob job, string owner)
        {
            string[] mirrors = null;
            if (job.FileInfo.mirrors != null)
                mirrors = job.FileInfo.mirrors.Select(m => m.Replace("/backend/ws/exoshare", "")).ToArray();

            var upload2 = new DentalShareCommunication.DentalShareWSv2.uploadInfo()
            {
                id = job.FileInfo.id,
                mirrors = mirrors,
                uploadCreationDate = job.FileInfo.uploadCreationDate.ToLocalTime().ToUniversalTime(), // !!! OLD job timestamps inherited local time !!!
            };

            var details2 = new DentalShareCommunication.DentalShareWSv2.uploadDetails()
            {
                id = job.FileInfo.id,
                contentMirrors = mirrors,
                fileName = job.FileInfo.fileName,
                fileAes = job.FileInfo.fileAes,
                originalHash = job.FileInfo.originalHash,
                originalLength = job.FileInfo.originalLength,
                fromUser = job.FileInfo.fromUser,
                toUser = job.FileInfo.toUser,
            };

            // isCanceled is taken from the old job's state, not from its fileInfo.
            var status2 = new DentalShareCommunication.DentalShareWSv2.uploadStatus()
            {
                id = job.FileInfo.id,
                checksum = job.FileInfo.checksum,
                fileLength = job.FileInfo.fileLength,
                uploadModifiedDate = job.FileInfo.uploadModifiedDate.ToLocalTime().ToUniversalTime(),  // !!! OLD job timestamps inherited local time !!!
                holdTime = job.FileInfo.holdTime,
                holdTimeSpecified = job.FileInfo.holdTimeSpecified,
                isBlocked = job.FileInfo.isBlocked,
                isDeleted = job.FileInfo.isDeleted,
                isCanceled = job.State == DownloadState.Canceled
            };
            // 'holdTime' has not been there in V1, so it might be missing in some jobs
            if (!status2.holdTimeSpecified)
            {
                // Example: an upload last modified at time T is held until T plus 30 days.
                status2.holdTime = status2.uploadModifiedDate.AddDays(STANDARD_SERVER_HOLDTIME_DAYS);
                status2.holdTimeSpecified = true;
            }

            DownloadJob newjob = new DownloadJob(upload2, owner);
            newjob.SetDetails(details2);
            newjob.SetUploadStatus(status2);

            // IP data is attached only when at least one side's address array is present.
            if (job.FileInfo.fromUserIP != null || job.FileInfo.toUserIP != null)
            {
                var ips2 = new DentalShareCommunication.DentalShareWSv2.uploadIps()
                {
                    id = job.FileInfo.id,
                    fromUserIP = job.FileInfo.fromUserIP,
                    toUserIP = job.FileInfo.toUserIP
                };
                newjob.SetIPs(ips2);
            }

            return newjob;
        }

        /// <summary>
        /// Merges data from newInfo into targetInfo in place and returns true if any field changed.
        /// Both IDs must be non-empty and equal, otherwise an ArgumentException is thrown before
        /// anything changes.
        /// </summary>
        private bool UpdateFileInfoV10(fileInfo targetInfo, fileInfo newInfo)
        {
            if (string.IsNullOrEmpty(targetInfo.id) || targetInfo.id != newInfo.id)
                throw new ArgumentException(string.Format("IDs are different: '{0}', '{1}'!", targetInfo.id, newInfo.id));

            var numberOfChanges = 0;

            // The checksum is taken only when the new one is non-empty and different, so an empty
            // new checksum never clears the old one.
            if (!string.IsNullOrEmpty(newInfo.checksum) && (!(newInfo.checksum.Equals(targetInfo.checksum))))
            {
                targetInfo.checksum = newInfo.checksum;
                numberOfChanges++;
            }
            // When the new info has a checksum, its length replaces any different length; without
            // a checksum the length can only grow. Example: target 500 and new 800 without a
            // checksum gives 800, while new 300 without a checksum keeps 500.
            if ((!string.IsNullOrEmpty(newInfo.checksum) && (targetInfo.fileLength != newInfo.fileLength))
                || (string.IsNullOrEmpty(newInfo.checksum) && (targetInfo.fileLength < newInfo.fileLength)))
            {
                targetInfo.fileLength = newInfo.fileLength;
                numberOfChanges++;
            }
            // The modification date is taken whenever it differs, even when the new date is
            // earlier.
            if (newInfo.uploadModifiedDate != targetInfo.uploadModifiedDate)
            {
                targetInfo.uploadModifiedDate = newInfo.uploadModifiedDate;
                numberOfChanges++;
            }
            if (null != newInfo.fromUserIP)
            {
                // An IP array is replaced only when the target has none or the lengths differ. A
                // new array of the same length with other values leaves the old one in place.
                if (null == targetInfo.fromUserIP || targetInfo.fromUserIP.Length != newInfo.fromUserIP.Length)
                {
                    targetInfo.fromUserIP = newInfo.fromUserIP;
                    numberOfChanges++;
                }
            }
            if (null != newInfo.toUserIP)
            {
                if (null == targetInfo.toUserIP || targetInfo.toUserIP.Length != newInfo.toUserIP.Length)
                {
                    targetInfo.toUserIP = newInfo.toUserIP;
                    numberOfChanges++;
                }
            }
            // Different lengths replace the whole array. Otherwise elements are overwritten one by
            // one, and each counts as a change. Like the IP arrays, a missing new list changes
            // nothing.
            if (null != newInfo.mirrors && (null == targetInfo.mirrors || newInfo.mirrors.Length != targetInfo.mirrors.Length))
            {
                targetInfo.mirrors = newInfo.mirrors;
                numberOfChanges++;
            }
            else if (null != newInfo.mirrors)
            {
                for (int mi = 0; mi < targetInfo.mirrors.Length; mi++)
                {
                    if (targetInfo.mirrors[mi] != newInfo.mirrors[mi])
                    {
                        targetInfo.mirrors[mi] = newInfo.mirrors[mi];
                        numberOfChanges++;
                    }
                }
            }
            if (targetInfo.isBlocked != newInfo.isBlocked)
            {
                targetInfo.isBlocked = newInfo.isBlocked;
                numberOfChanges++;
            }
            if (targetInfo.isDeleted != newInfo.isDeleted)
            {
                targetInfo.isDeleted = newInfo.isDeleted;
                numberOfChanges++;
            }

            return (numberOfChanges > 0);
        }

        /// <summary>
        /// Turns each '&lt;address&gt;-allfiles.last' file into a KnownRange for owner. The first
        /// two lines are parsed as the since and until times and converted to local time. Files
        /// with fewer than two lines or with dates that do not parse are skipped.
        /// </summary>
        public List<KnownRange> ReadLastChangeFiles(string datadir, string owner)
        {
            const string filter = "-allfiles.last";
            var KRList = new List<KnownRange>();

            foreach (var lastfile in Directory.GetFiles(datadir, "*" + filter))
            {
                if (!File.Exists(lastfile))
                    continue;

                var name = Path.GetFileName(lastfile);
                var lines = File.ReadAllLines(lastfile);
                if (lines.Length >= 2)
                {
                    DateTime since, until;
                    if (DateTime.TryParse(lines[0], out since) && DateTime.TryParse(lines[1], out until))
                    {
                        since = since.ToLocalTime();
                        until = until.ToLocalTime();
                        if (name.EndsWith(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            var address = name.Substring(0, name.Length - filter.Length);
                            var lastDash = address.LastIndexOf('-');
                            // A tail of digits after the last dash is read as a port, so
                            // 'host-8443' becomes 'host:8443'. The name stays unchanged when the
                            // dash is at position 0 or at the end, or when the tail is not all
                            // digits, as in 'a-b'.
                            if (lastDash > 0 && lastDash + 1 < address.Length)
                            {                                
                                if (address.Substring(lastDash + 1).All(char.IsDigit))
                                {
                                    address = address.Substring(0, lastDash) + ":" + address.Substring(lastDash + 1);
                                }
                            }
                            // The KnownRange constructor throws on an empty address or when since
                            // is later than until. The exception leaves this method and makes
                            // ImportOldData return 0.
                            KRList.Add(new KnownRange(owner, address, since, until));
                        }
                    }
                }
            }

            return KRList;
        }

        private static XStreamUtil<V10D.DownloadJob> _xstreamJob = null;
        private static XStreamUtil<DentalShareCommunication.DentalShareWS.fileInfo> _xstreamInfo = null;

        /// <summary>
        /// Created on first use and then reused. The job serializer needs converters for the
        /// DownloadState and DownloadPrio enums.
        /// </summary>
        private static XStreamUtil<V10D.DownloadJob> XStreamJob
        {
            get
            {
                if (_xstreamJob == null)
                {
                    _xstreamJob = new XStreamUtil<V10D.DownloadJob>();
                    _xstreamJob.AddConverter(new XStreamEnumConverter<DownloadState>());
                    _xstreamJob.AddConverter(new XStreamEnumConverter<DownloadPrio>());
                }
                return _xstreamJob;
            }
        }
  
         /// <summary>
         /// The info serializer registers extendedFileInfo as an alias so that this subtype can be
         /// loaded.
         /// </summary>
         private static XStreamUtil<fileInfo> XStreamInfo
        {
            get
            {
                if (_xstreamInfo == null)
                {
                    _xstreamInfo = new XStreamUtil<fileInfo>();
                    _xstreamInfo.AddAlias(new XStreamAlias<extendedFileInfo>());
                }
                return _xstreamInfo;
            }
        }

        /// <summary>
        /// LoadJob and LoadInfo are what ReadOldJobs calls for each file, and it catches their
        /// exceptions file by file.
        /// </summary>
        public static V10D.DownloadJob LoadJob(string filename)
        {
            return XStreamJob.Load(filename);
        }

        public static void SaveJob(V10D.DownloadJob data, string filename)
        {
            XStreamJob.Save(data, filename);
        }

        public static DentalShareCommunication.DentalShareWS.fileInfo LoadInfo(string filename)
        {
            return XStreamInfo.Load(filename);
        }

        public static void SaveInfo(DentalShareCommunication.DentalShareWS.fileInfo data, string filename)
        {
            XStreamInfo.Save(data, filename);
        }
    }
}
