/*
 * Holds the observable state of one file download: the server's fileInfo record, the transfer
 * state, progress, retry counters, the chosen mirror, and cancel or pause requests. Most setters
 * raise PropertyChanged only when the value actually changes. They also notify the derived display
 * properties (StateText, ProgressText, IsComplete, IsComplete_X) that depend on that value. The
 * job subscribes to the record's own PropertyChanged, so a checksum arriving, which is what marks
 * completion, refreshes the display. NextRetry advances the retry counters and sets the next
 * attempt time, while ResetRetryLevel clears only the level.
 */
using System;
using System.Linq;
using System.ComponentModel;

using DentalShareCommunication.DentalShareWS;

namespace DentalShareDownload.V10
{
    public class DownloadJob : INotifyPropertyChanged
    {
        private DownloadState           _state;
        private fileInfo                _fileInfo;
        private double                  _progress;
        private long                    _localSize;
        private bool                    _requestCancel;
        private bool                    _autoQueued;
        /// <summary>
        /// Total attempts. Nothing shown here ever resets it.
        /// </summary>
        private int                     _retrycount;
        /// <summary>
        /// Consecutive waiting cycles. ResetRetryLevel sets it back to zero.
        /// </summary>
        private int                     _retrylevel;
        private DateTime                _retryAt;
        private bool                    _retryMaster;
        /// <summary>
        /// Index into FileInfo.mirrors. SelectMirror checks it against the array bounds.
        /// </summary>
        private int                     _useMirror;
        private DownloadPrio            _priority;
        private bool                    _requestPause;
        private bool hasChecksumError = false;

        private DownloadJob() { }

        public DownloadJob(fileInfo fileinfo)
        {
            if (fileinfo == null) throw new ArgumentNullException("fileinfo");
            // Assigning through the property also hooks the record's PropertyChanged. The field
            // starts null and the argument is non-null, so the setter's body always runs here.
            FileInfo        = fileinfo;
        }
        public bool           AutoQueued 
        { 
            get { return _autoQueued; } 
            set 
            { 
                // StateText is notified too, because queued-like states display differently
                // depending on this flag.
                if (_autoQueued == value) return; 
                _autoQueued = value; 
                OnPropertyChanged("AutoQueued"); 
                OnPropertyChanged("StateText");
            } 
        }
        public DownloadState  State 
        { 
            get { return _state; } 
            set 
            { 
                if (_state == value) return; 
                _state = value; 
                OnPropertyChanged("State"); 
                OnPropertyChanged("StateText");
            } 
        }
        public string         StateText
        {
            get 
            {
                // This relies on the declaration order of DownloadState. For example, Download
                // with a cancel requested shows "Cancel..", while Canceled, Blocked, Deleted and
                // Finished still show their own names.
                if(RequestCancel && _state < DownloadState.Canceled) return "Cancel..";
                // Queued, Wait and Retry all display as queued text.
                if (_state == DownloadState.Queued ||
                    _state == DownloadState.Wait ||
                    _state == DownloadState.Retry)
                {
                    return AutoQueued ? "Auto-Queued" : "Queued";
                }
                return _state.ToString();
            }
        }
        public DownloadPrio   Priority { get { return _priority; } set { if (_priority == value) return; _priority = value; OnPropertyChanged("Priority"); } }
        /// <summary>
        /// Unlike the other flags, this one raises no change notification.
        /// </summary>
        public bool           RequestPause { get { return _requestPause; } set { _requestPause = value; } }
        public fileInfo       FileInfo 
        { 
            get { return _fileInfo; } 
            // The setter is private, so only the constructor assigns the record.
            private set 
            { 
                if (_fileInfo == value) return;
                // The handler is detached from the old record first, so that record can no longer
                // trigger refreshes on this job.
                if(_fileInfo != null) _fileInfo.PropertyChanged -= new PropertyChangedEventHandler(FileInfoModified);
                _fileInfo       = value; 
                if(_fileInfo != null) _fileInfo.PropertyChanged += new PropertyChangedEventHandler(FileInfoModified);

                OnPropertyChanged("FileInfo");
                OnPropertyChanged("IsComplete");
                OnPropertyChanged("IsComplete_X");
                OnPropertyChanged("ProgressText");
            } 
        } 
        /// <summary>
        /// Joins the record's IP list with commas. The result is null when the record or its list
        /// is null.
        /// </summary>
        public string         FromUserIPs =>  FileInfo?.fromUserIP != null ? String.Join(",", FileInfo.fromUserIP) : null;
        public string         ToUserIPs =>  FileInfo?.toUserIP != null ? String.Join(",", FileInfo.toUserIP) : null;
        public double         Progress        
        { 
            get { return _progress; } 
            set 
            { 
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged("Progress");
                    OnPropertyChanged("ProgressText");
                }
                else
                {
                    // Re-raising ProgressText when the value is unchanged lets a completed job
                    // refresh its text, which depends on IsComplete.
                    if (IsComplete) OnPropertyChanged("ProgressText");   // update progress when finished
                }
            } 
        }
        public string ProgressText
        {
            get
            {
                // For example, 0.996 on an incomplete file shows "? %" instead of rounding up to a
                // full percentage, and negative values fall through to "? %". Otherwise "P0" gives
                // a whole percent in the current culture, so 0.42 becomes 42.
                if (!IsComplete && _progress >= 0.995) return "? %";
                else if (_progress >= 0.0) return _progress.ToString("P0");
                return "? %";
            }
        }
        private long           LocalSize         { get { return _localSize; }        set { if (_localSize == value) return;       _localSize        = value; OnPropertyChanged("LocalSize"); } }
        public bool            RequestCancel     { 
            get { return _requestCancel; } 
            set 
            { 
                if (_requestCancel == value) return;       
                _requestCancel        = value; 
                OnPropertyChanged("RequestCancel"); 
                // StateText is notified because it shows "Cancel.." while a cancel is pending.
                OnPropertyChanged("StateText");
            } 
        }
        /// <summary>
        /// This is a plain auto-property and raises no notification.
        /// </summary>
        public bool            DeleteFileAfterCancel { get; set; } = false;
        /// <summary>
        /// Gibt die Zahl der bisherigen Verbindungsversuche zurück.
        /// </summary>
        public int             RetryCount       { get { return _retrycount; } }
        /// <summary>
        /// Gibt die Anzahl der abgelaufenen Wartezyklen zurück.
        /// </summary>
        public int             RetryLevel       { get { return _retrylevel; }}
        /// <summary>
        /// Gibt die Zeit des nächsten Verbindungsversuches zurück.
        /// </summary>
        public DateTime        RetryAt          { get { return _retryAt; } }
        /// <summary>
        /// Wird aufgerufen, wenn ein ausführbarer Job eine Verbindung abbricht.
        /// </summary>
        /// <param name="at">Zeit des nächsten Verbindungsversuches</param>
        /// <returns>Neuerhöhter Wert des Wartezykluszählers</returns>
        public int NextRetry(DateTime at)
        {
            // Example: three calls give RetryCount 3 and RetryLevel 3. After ResetRetryLevel, the
            // level is 0 but the count stays 3, so the next call returns 1.
            _retrycount++;
            _retrylevel++;
            _retryAt        = at;
            OnPropertyChanged("RetryCount");
            OnPropertyChanged("RetryLevel");
            OnPropertyChanged("RetryAt");
            return RetryLevel;
        }
        /// <summary>
        /// Wird aufgerufen nachdem ein Job erfolgreich ausgeführt wurde, um interne Zähler zu resetten.
        /// </summary>
        internal void ResetRetryLevel()
        {
            // Returns early so that no notification is raised when the level is already zero.
            if (_retrylevel == 0) return;
            _retrylevel     = 0;
            OnPropertyChanged("RetryLevel");
        }
        /// <summary>
        /// Gibt zurück, welcher Server derzeit im Verbindungsaufbau genutzt wird.
        /// </summary>
        public int             UseMirror        { get { return _useMirror; } }
        /// <summary>
        /// Gibt zurück, ob derzeit der Masterserver im Verbindungsaufbau genutzt wird.
        /// </summary>
        public bool            RetryMaster      { get { return _retryMaster; } }
        internal void SelectMirror(int index, bool retryMasterServer)
        {
            // This check runs before any field changes, so a bad index or a null mirrors array
            // leaves the job untouched.
            if (index < 0 || FileInfo.mirrors == null || index >= FileInfo.mirrors.Length) throw new IndexOutOfRangeException("index");
            // The master flag and the index are compared and notified independently.
            if (_retryMaster != retryMasterServer)  { _retryMaster = retryMasterServer; OnPropertyChanged("RetryMaster"); }
            if (_useMirror != index) { _useMirror = index; OnPropertyChanged("UseMirror"); }
        }
        /// <summary>
        /// Gibt zurück, ob die Datei schon komplett lokal vorhanden ist.
        /// </summary>
        public bool IsComplete      => FileInfo != null && !string.IsNullOrEmpty(FileInfo.checksum);
        /// <summary>
        /// Uses the same test as IsComplete: 'x' for a record with a checksum, '-' otherwise.
        /// </summary>
        public char IsComplete_X    => (FileInfo == null || string.IsNullOrEmpty(FileInfo.checksum)) ? '-' : 'x';
        /// <summary>
        /// Setting this flag raises no change notification.
        /// </summary>
        public bool HasChecksumError
        {
            get => this.hasChecksumError;
            set => this.hasChecksumError = value;
        }

        private void FileInfoModified(object sender, PropertyChangedEventArgs args)
        {
            // Completion-related display is refreshed only once the record carries a checksum.
            // Other changes to the record raise nothing here.
            if (IsComplete)
            {
                OnPropertyChanged("IsComplete");
                OnPropertyChanged("IsComplete_X");
                OnPropertyChanged("ProgressText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Without any subscriber, nothing is raised.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
