/*
 * Imports a directory of older per-upload job files for one owner into the database, then renames
 * the directory. ImportOldData drives the flow. ReadJobs gets raw jobs from ReadOldJobs, which
 * pairs each ".fileinfo" file with its optional ".jobinfo" and ".done" files and merges the two
 * info copies through UpdateFileInfoV10. ReadJobs then converts each job with ConvertOldJob and
 * resets some states. ReadLastChangeFiles turns "-allfiles.last" marker files into KnownRange
 * records. Jobs whose upload ID the DAO already holds are dropped before saving, and the two
 * XStream serializers are built lazily in shared static fields reused by the load and save
 * helpers.
 */
using System;
using Alphaleonis.Win32.Filesystem;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using DentalShareCommunication.DentalShareWS;
using DentalShareDownload.V10;
using NHibernate.Criterion;
using System.Windows;

namespace DentalShareDownload
{
	public class JobDataFileImportV10
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Used by ConvertOldJob when an info carries no hold time: the hold time becomes the
		/// upload's modified date plus this many days.
		/// </summary>
		private const int STANDARD_SERVER_HOLDTIME_DAYS = 30;

		/// <summary>
		/// Null until the matching property below first builds it; shared by all instances of the
		/// class.
		/// </summary>
		private static DentalShareUtils.XStreamUtil<V10.DownloadJob> _xstreamJob = null;
		private static DentalShareUtils.XStreamUtil<fileInfo> _xstreamInfo = null;

		/// <summary>
		/// Returns the number of newly saved jobs, or 0 when the directory does not exist or any
		/// step throws. An exception before the final rename leaves the directory under its old
		/// name, so a later call reads it again.
		/// </summary>
		public int ImportOldData(string owner, string jobdatadir)
		{
			try
			{
				if (!Directory.Exists(jobdatadir))
					return 0;

				DownloadJobList jobs = ReadJobs(jobdatadir, owner);
				List<KnownRange> ranges = ReadLastChangeFiles(jobdatadir, owner);

				DownloadJobDAO dao = new DownloadJobDAO();
				int cnt = 0;

				// Iterates over a ToArray copy because matching jobs are removed from the list
				// inside the loop.
				foreach (DentalShareDownload.DownloadJob j in jobs.ToArray())
				{
					if (dao.Exists(owner, j.UploadID))
					{
						jobs.Remove(j);
						cnt++;
					}
				}
				if (cnt > 0)
					log.Info("Skipping " + cnt + " already known jobs");

				log.InfoFormat("Saving {0} jobs for {1}", jobs.Count, owner);

				// Jobs are saved before the ranges. KnownRangeDAO.Save first copies the database
				// ID of any stored range with the same owner and address onto the new one.
				dao.Save(jobs.ToArray());

				if (ranges.Count > 0)
				{
					new KnownRangeDAO().Save(ranges);
				}

				log.InfoFormat("{0} jobs saved for {1}", jobs.Count, owner);

				// Appends ".imported." and the local time, so the Directory.Exists check at the
				// top is false on the next call with the same path.
				Directory.Move(jobdatadir, jobdatadir + ".imported." + DateTime.Now.ToString("yyyy-MM-dd.HH-mm-ss"));

				// Counts only jobs that were not already known, since those were removed from the
				// list above.
				return jobs.Count;
			}
			catch (Exception ex)
			{
				log.Error("LoadOldJobList failed !", ex);
				return 0;
			}
		}

		/// <summary>
		/// Jobs are converted oldest first by upload modified date. When two files share an upload
		/// ID, the later one processed replaces the earlier one in the result.
		/// </summary>
		private DownloadJobList ReadJobs(string jobdatadir, string owner)
		{
			log.Info("Start ReadJobs for " + owner);

			List<V10.DownloadJob> jlist = ReadOldJobs(jobdatadir);
			log.InfoFormat("{0} jobs read from {1}", jlist.Count, jobdatadir);
			jlist = jlist.OrderBy(i => i.FileInfo.uploadModifiedDate).ToList();

			DownloadJobList result = new DownloadJobList();

			log.Info("Converting " + jlist.Count + " jobs for " + owner);

			foreach (V10.DownloadJob dj in jlist)
			{
				DentalShareDownload.DownloadJob djnew = ConvertOldJob(dj, owner);

				// A warning is logged only when file name or users differ, but the older entry is
				// removed either way so the newer conversion is kept.
				if (result.ContainsKey(djnew.UploadID))
				{
					DentalShareDownload.DownloadJob djold = result[djnew.UploadID];
					if (djnew.FileName != djold.FileName || djnew.FromUser != djold.FromUser ||
					  djnew.ToUser != djold.ToUser)
					{
						log.WarnFormat("Different Uploads with same ID {0} : {1} ({2} -> {3}), {4} ({5} -> {6})",
						               djnew.UploadID,
						               djnew.FileName, djnew.FromUser, djnew.ToUser, djold.FileName, djold.FromUser,
						               djold.ToUser);
					}
					result.Remove(djold);
				}

				// Runs before the state adjustments below and before djnew is added, so result
				// holds only jobs processed earlier.
				App.CancelOlderDownloadJob(djnew, result);

				// Finished or cancel-requested jobs keep their end state, with a pending cancel
				// turned into Canceled; other started jobs that were auto-queued or have Auto priority
				// drop back to New instead of resuming straight away.
				if (djnew.State >= DownloadState.Finished || djnew.RequestCancel)
				{
					if (djnew.RequestCancel && djnew.State < DownloadState.Canceled)
						djnew.State = DownloadState.Canceled;
				}
				else if (djnew.State > DownloadState.New && (djnew.AutoQueued || djnew.Priority == DownloadPrio.Auto))
				{
					djnew.State = DownloadState.New;
				}

				result.Add(djnew);
			}
			log.InfoFormat("{0} jobs converted for {1}", jlist.Count, owner);

			return result;
		}

		/// <summary>
		/// The ".fileinfo" files drive the loop; a ".jobinfo" with the same base name is optional.
		/// When both load, the job's embedded FileInfo is updated from the info file. When only the
		/// job loads, its own FileInfo is used. When only the info loads, a new job is built from
		/// it. When neither is usable, the entry is skipped.
		/// </summary>
		private List<V10.DownloadJob> ReadOldJobs(string jobdatadir)
		{
			List<V10.DownloadJob> jobs = new List<V10.DownloadJob>();
			foreach (string infofilename in Directory.GetFiles(jobdatadir, "*.fileinfo"))
			{
				fileInfo info = null;
				V10.DownloadJob job = null;

				try
				{
					info = LoadInfo(infofilename);
				}
				catch (Exception ex)
				{
					// A failed info load is logged, reported through the app's message list as
					// "dir\file", and the loop continues with info still null.
					string msg = "fileInfo Load failed, skipping ";
					log.Error(msg + infofilename, ex);
					((App)App.Current).AddLogMessage(msg + Path.GetFileName(jobdatadir) + "\\" +
					                                 Path.GetFileName(infofilename));
				}

				string jobfilename = Path.Combine(jobdatadir, Path.GetFileNameWithoutExtension(infofilename) + ".jobinfo");
				if (File.Exists(jobfilename))
				{
					try
					{
						job = LoadJob(jobfilename);

						// UpdateFileInfoV10 throws ArgumentException on an empty or mismatched ID,
						// which lands in the catch below and rebuilds the job from the info file.
						if (info != null)
							UpdateFileInfoV10(job.FileInfo, info);
						else
						{
							log.Warn("Fallback to DownloadJobInfo " + jobfilename);
							info = job.FileInfo;
						}
					}
					catch (Exception ex)
					{
						// The wording tells whether the job will be re-created from the info file
						// or the entry is dropped.
						string msg = "DownloadJobInfo Load failed " + (info != null ? ", re-creating " : "too: ");
						log.Error(msg + jobfilename, ex);
						((App)App.Current).AddLogMessage(msg + Path.GetFileName(jobdatadir) + "\\" +
						                                 Path.GetFileName(jobfilename));

						if (info == null)
							continue;

						job = new V10.DownloadJob(info);
					}
				}
				else
				{
					if (info == null)
						continue;

					job = new V10.DownloadJob(info);
				}

				// A ".done" file overrides whatever state was loaded, marking the job Finished at
				// full progress.
				if (File.Exists(Path.Combine(jobdatadir, Path.GetFileNameWithoutExtension(infofilename) + ".done")))
				{
					job.State = DownloadState.Finished;
					job.Progress = 1.0;
				}
				jobs.Add(job);
			}

			return jobs;
		}

		/// <summary>
		/// Splits the single old FileInfo into the separate info, details and status objects the
		/// current DownloadJob takes. It applies them through SetDetails and then SetUploadStatus,
		/// and sets IP data only when at least one IP is present.
		/// </summary>
		private DentalShareDownload.DownloadJob ConvertOldJob(V10.DownloadJob job, string owner)
		{
			string[] mirrors = null;
			if (job.FileInfo.mirrors != null)
			{
				// Strips the "/backend/ws/solretor" segment from each mirror URL. The same
				// stripped array feeds both mirrors and contentMirrors.
				mirrors = job.FileInfo.mirrors.Select(m => m.Replace("/backend/ws/solretor", "")).ToArray();
			}

			// ToLocalTime treats an Unspecified value as UTC, so ToLocalTime().ToUniversalTime()
			// keeps its clock time and marks it Utc, while a Local value is converted to UTC.
			DentalShareCommunication.DentalShareWSv2.uploadInfo uinfo = new DentalShareCommunication.DentalShareWSv2.uploadInfo
			{
				id = job.FileInfo.id,
				mirrors = mirrors,
				uploadCreationDate = job.FileInfo.uploadCreationDate.ToLocalTime().ToUniversalTime()
			};

			DentalShareCommunication.DentalShareWSv2.uploadDetails udetails =
				new DentalShareCommunication.DentalShareWSv2.uploadDetails
				{
					id = job.FileInfo.id,
					contentMirrors = mirrors,
					fileName = job.FileInfo.fileName,
					fileAes = job.FileInfo.fileAes,
					originalHash = job.FileInfo.originalHash,
					originalLength = job.FileInfo.originalLength,
					fromUser = job.FileInfo.fromUser,
					toUser = job.FileInfo.toUser
				};
			DentalShareCommunication.DentalShareWSv2.uploadStatus ustatus =
				new DentalShareCommunication.DentalShareWSv2.uploadStatus
				{
					id = job.FileInfo.id,
					checksum = job.FileInfo.checksum,
					fileLength = job.FileInfo.fileLength,
					uploadModifiedDate = job.FileInfo.uploadModifiedDate.ToLocalTime().ToUniversalTime(),
					holdTime = job.FileInfo.holdTime,
					holdTimeSpecified = job.FileInfo.holdTimeSpecified,
					isBlocked = job.FileInfo.isBlocked,
					isDeleted = job.FileInfo.isDeleted,
					isCanceled = job.State == DownloadState.Canceled
				};

			// Example: an upload modified on day D with no hold time gets a hold time of D plus 30
			// days, and the flag is set so the status is complete.
			if (!ustatus.holdTimeSpecified)
			{
				ustatus.holdTime = ustatus.uploadModifiedDate.AddDays(STANDARD_SERVER_HOLDTIME_DAYS);
				ustatus.holdTimeSpecified = true;
			}

			DentalShareDownload.DownloadJob j = new DentalShareDownload.DownloadJob(uinfo, owner);
			j.SetDetails(udetails);
			j.SetUploadStatus(ustatus);

			if (job.FileInfo.fromUserIP != null || job.FileInfo.toUserIP != null)
			{
				DentalShareCommunication.DentalShareWSv2.uploadIps uips = new DentalShareCommunication.DentalShareWSv2.uploadIps
				{
					id = job.FileInfo.id,
					fromUserIP = job.FileInfo.fromUserIP,
					toUserIP = job.FileInfo.toUserIP
				};
				j.SetIPs(uips);
			}

			return j;
		}


		/// <summary>
		/// Copies differing fields from newInfo into targetInfo in place and returns whether
		/// anything changed; ReadOldJobs ignores the return value. Throws ArgumentException when
		/// the target ID is empty or the IDs differ.
		/// </summary>
		private bool UpdateFileInfoV10(fileInfo targetInfo, fileInfo newInfo)
		{

			if (string.IsNullOrEmpty(targetInfo.id) || targetInfo.id != newInfo.id)
				throw new ArgumentException(string.Format("IDs are different: '{0}', '{1}'!", targetInfo.id,
				                                           newInfo.id));

			int changes = 0;
			if (!string.IsNullOrEmpty(newInfo.checksum) && !newInfo.checksum.Equals(targetInfo.checksum))
			{
				targetInfo.checksum = newInfo.checksum;
				changes++;
			}

			// The && pairs bind before the ||. With a new checksum, any different length is taken.
			// Without one, the length only grows: a target of 500 stays 500 against 300, but
			// becomes 800 against 800.
			if (!string.IsNullOrEmpty(newInfo.checksum) && targetInfo.fileLength != newInfo.fileLength ||
			    string.IsNullOrEmpty(newInfo.checksum) && targetInfo.fileLength < newInfo.fileLength)
			{
				targetInfo.fileLength = newInfo.fileLength;
				changes++;
			}

			if (newInfo.uploadModifiedDate != targetInfo.uploadModifiedDate)
			{
				targetInfo.uploadModifiedDate = newInfo.uploadModifiedDate;
				changes++;
			}

			// IP values are compared only by Length, so a new value of equal length is not copied
			// over an existing one.
			if (newInfo.fromUserIP != null &&
			    (targetInfo.fromUserIP == null || targetInfo.fromUserIP.Length != newInfo.fromUserIP.Length))
			{
				targetInfo.fromUserIP = newInfo.fromUserIP;
				changes++;
			}
			if (newInfo.toUserIP != null &&
			    (targetInfo.toUserIP == null || targetInfo.toUserIP.Length != newInfo.toUserIP.Length))
			{
				targetInfo.toUserIP = newInfo.toUserIP;
				changes++;
			}
			// Different mirror counts replace the whole array; equal counts are patched in place
			// one element at a time. Like the IP arrays, a missing new list changes nothing.
			if (newInfo.mirrors != null && (targetInfo.mirrors == null || newInfo.mirrors.Length != targetInfo.mirrors.Length))
			{
				targetInfo.mirrors = newInfo.mirrors;
				changes++;
			}
			else if (newInfo.mirrors != null)
			{
				for (int i = 0; i < targetInfo.mirrors.Length; i++)
				{
					if (targetInfo.mirrors[i] != newInfo.mirrors[i])
					{
						targetInfo.mirrors[i] = newInfo.mirrors[i];
						changes++;
					}
				}
			}

			// The blocked and deleted flags are always taken from newInfo.
			if (targetInfo.isBlocked != newInfo.isBlocked)
			{
				targetInfo.isBlocked = newInfo.isBlocked;
				changes++;
			}
			if (targetInfo.isDeleted != newInfo.isDeleted)
			{
				targetInfo.isDeleted = newInfo.isDeleted;
				changes++;
			}

			return changes > 0;
		}

		/// <summary>
		/// Each "&lt;server&gt;-allfiles.last" file holds the start and end dates on its first two
		/// lines. Files with fewer lines or unparsable dates are skipped.
		/// </summary>
		public List<KnownRange> ReadLastChangeFiles(string datadir, string owner)
		{
			const string MARKERFILENAME_SUFFIX = "-allfiles.last";

			List<KnownRange> ranges = new List<KnownRange>();

			string[] allrefs = Directory.GetFiles(datadir, "*" + MARKERFILENAME_SUFFIX);
			foreach (string reffile in allrefs)
			{
				if (!File.Exists(reffile))
					continue;

				string reffilename = Path.GetFileName(reffile);

				string[] dates = File.ReadAllLines(reffile);
				if (dates.Length < 2)
					continue;

				DateTime since;
				if (!DateTime.TryParse(dates[0], out since))
					continue;
				DateTime until;
				if (!DateTime.TryParse(dates[1], out until))
					continue;

				// ToLocalTime treats a parsed value without zone information as UTC and converts
				// it to local time.
				since = since.ToLocalTime();
				until = until.ToLocalTime();

				if (!reffilename.EndsWith(MARKERFILENAME_SUFFIX))
					continue;

				// The name minus the suffix becomes the address. A trailing all-digit part after
				// the last dash turns into a port, so "host-8080-allfiles.last" gives "host:8080".
				// "my-host" stays unchanged, and so does a name whose dash is first or last.
				string server = reffilename.Substring(0, reffilename.Length - MARKERFILENAME_SUFFIX.Length);
				int portsep = server.LastIndexOf("-");
				if (portsep > 0 && (portsep + 1) < server.Length && server.Substring(portsep + 1).All(Char.IsDigit))
				{
					server = server.Substring(0, portsep) + ":" + server.Substring(portsep + 1);
				}

				// The constructor throws when since is after until. Nothing here catches that, so
				// ImportOldData returns 0 for the whole directory.
				ranges.Add(new KnownRange(owner, server, since, until));
			}

			return ranges;
		}


		/// <summary>
		/// Both serializer properties build, configure and cache their instance on first access:
		/// enum converters for the job serializer, the extendedFileInfo alias for the info
		/// serializer.
		/// </summary>
		private static DentalShareUtils.XStreamUtil<V10.DownloadJob> XStreamJob
		{
			get
			{
				if (_xstreamJob == null)
				{
					DentalShareUtils.XStreamUtil<V10.DownloadJob> x = new DentalShareUtils.XStreamUtil<V10.DownloadJob>();
					x.AddConverter(new DentalShareUtils.XStreamEnumConverter<DownloadState>());
					x.AddConverter(new DentalShareUtils.XStreamEnumConverter<DownloadPrio>());
					_xstreamJob = x;
				}

				return _xstreamJob;
			}
		}

		private static DentalShareUtils.XStreamUtil<fileInfo> XStreamInfo
		{
			get
			{
				if (_xstreamInfo == null)
				{
					DentalShareUtils.XStreamUtil<fileInfo> x = new DentalShareUtils.XStreamUtil<fileInfo>();
					x.AddAlias(new DentalShareUtils.XStreamAlias<extendedFileInfo>());
					_xstreamInfo = x;
				}
				return _xstreamInfo;
			}
		}

		public static V10.DownloadJob LoadJob(string filename)
		{
			return XStreamJob.Load(filename);
		}

		public static void SaveJob(V10.DownloadJob data, string filename)
		{
			XStreamJob.Save(data, filename);
		}

		public static fileInfo LoadInfo(string filename)
		{
			return XStreamInfo.Load(filename);
		}

		public static void SaveInfo(fileInfo data, string filename)
		{
			XStreamInfo.Save(data, filename);
		}

	}
}
