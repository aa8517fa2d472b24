/*
 * Declares the callback signatures that report a download job's lifecycle and a file-list update's
 * outcome, along with the priority levels a job can carry.
 */
using DentalShareCommunication.DentalShareWS;
using DentalShareDownload.V10;

namespace DentalShareDownload
{
    internal delegate void DownloadStarted(DownloadJob job);
    internal delegate void DownloadStopped(DownloadJob job);
    internal delegate void DownloadFailed(DownloadJob job, string reason);
    internal delegate void DownloadFinished(DownloadJob job);

    internal delegate void ListUpdateStarted(bool isAutoUpdate);
    internal delegate void ListUpdateFailed(bool isAutoUpdate, string reason);
    internal delegate void ListUpdateFinished(int filesNew, int modified);

    public enum DownloadPrio
    {
        /// <summary>
        /// Auto is zero, so an unset priority defaults to Auto.
        /// </summary>
        Auto = 0,
        Normal,
        Medium,
        High
    }
}
