/*
 * Represents one server upload as a local download job whose state, progress, retries and mirror
 * choice are bound to the UI through PropertyChanged. The public constructor fills identity fields
 * from an uploadInfo. SetDetails, SetUploadStatus and SetIPs attach later server data and raise
 * notifications for the properties derived from it. The attached details and status objects are
 * subscribed, so their own changes reach listeners: detail changes are forwarded by name, and
 * status changes only once the upload counts as complete.
 */
using System;
using System.ComponentModel;
using System.Linq;
using DentalShareCommunication.DentalShareWSv2;
using DentalShareUtils;

namespace DentalShareDownload;

public class DownloadJob : INotifyPropertyChanged
{
  private long dbid;
  private string owner;
  private string uploadId;
  private DateTime creationDate;
  private DateTime serverDate;
  private MirrorList detailMirrors;
  private MirrorList contentMirrors;
  private DentalShareCommunication.DentalShareWSv2.uploadDetails uploadDetails;
  private DentalShareCommunication.DentalShareWSv2.uploadStatus uploadStatus;

  DownloadState _state;
  DownloadPrio _priority;
  double _progress;  
  bool _requestCancel;
  bool _autoQueued;
  int _retrycount;
  /// <summary> times retry count for the current operation
  /// <para>Reset to 0 when operation succeeds</para>
  /// </summary>
  int _retrylevel;
  DateTime _retryAt;
  bool _retryMaster = false;
  /// <summary>If 0 use the master download server</summary>
  int _useMirror;
  bool _requestPause; 
  bool _hasChecksumError;
  private string fromUserIPs = string.Empty;
  private string toUserIPs = string.Empty;

  /// <summary>
  /// Leaves every field at its default, with no owner, upload id or mirror lists.
  /// </summary>
  private DownloadJob()
  {
  }

  public DownloadJob(uploadInfo uploadInfo, string owner)
  {
    if (uploadInfo == null) { throw new ArgumentNullException(nameof(uploadInfo)); }
    if (string.IsNullOrEmpty(owner)) { throw new ArgumentNullException(nameof(owner)); }

    this.owner = owner;
    
    this.uploadId = uploadInfo.id;
    this.creationDate = uploadInfo.uploadCreationDate;
    this.serverDate = uploadInfo.serverDate;
    this.detailMirrors = MirrorListPool.GetMirrorList(uploadInfo.mirrors);
  }

  /// <summary>
  /// The old details object is unsubscribed before the new one is subscribed, so a replaced object
  /// no longer forwards changes into this job. ContentMirrors is replaced from the new details in
  /// the same call.
  /// </summary>
  public void SetDetails(uploadDetails details)
  {
    if (details == null) { throw new ArgumentNullException(nameof(details)); }

    if (uploadDetails != null)
    {
      uploadDetails.PropertyChanged -= ChildPropertyChanged;
    }

    this.uploadDetails = details;

    if (uploadDetails != null)
    {
      uploadDetails.PropertyChanged += ChildPropertyChanged;
    }

    this.contentMirrors = MirrorListPool.GetMirrorList(details.contentMirrors);

    OnPropertyChanged(nameof(ContentMirrors));
    OnPropertyChanged(nameof(UploadDetails));
    OnPropertyChanged(nameof(FileName));
    OnPropertyChanged(nameof(FromUser));
    OnPropertyChanged(nameof(ToUser));
  }

  public void SetUploadStatus(uploadStatus status)
  {
    if (status == null) { throw new ArgumentNullException(nameof(status)); }

    if (uploadStatus != null)
    {
      uploadStatus.PropertyChanged -= FileStatusModified;
    }

    this.uploadStatus = status;

    if (uploadStatus != null)
    {
      uploadStatus.PropertyChanged += FileStatusModified;
    }

    OnPropertyChanged(nameof(UploadStatus));
    OnPropertyChanged(nameof(IsComplete));
    OnPropertyChanged(nameof(IsComplete_X));
    OnPropertyChanged(nameof(ProgressText));
  }

  /// <summary>
  /// Each IP array is joined with commas, so two addresses give "a,b", and a null array gives an
  /// empty string.
  /// </summary>
  public void SetIPs(uploadIps ipInfo)
  {
    if (ipInfo == null) { throw new ArgumentNullException(nameof(ipInfo)); }

    fromUserIPs = ipInfo.fromUserIP != null ? string.Join(",", ipInfo.fromUserIP) : string.Empty;
    toUserIPs = ipInfo.toUserIP != null ? string.Join(",", ipInfo.toUserIP) : string.Empty;
    OnPropertyChanged(nameof(FromUserIPs));
    OnPropertyChanged(nameof(ToUserIPs));
  }

  public string Owner { get { return owner; } }
  public string UploadID { get { return uploadId; } }
  public DateTime CreationDate { get { return creationDate; } }
  public DentalShareUtils.MirrorList DetailMirrors { get { return detailMirrors; } }
  public DentalShareUtils.MirrorList ContentMirrors { get { return contentMirrors; } }
  public DentalShareCommunication.DentalShareWSv2.uploadDetails UploadDetails { get { return uploadDetails; } }
  public DentalShareCommunication.DentalShareWSv2.uploadStatus UploadStatus { get { return uploadStatus; } }

  public string FileName { get { return UploadDetails?.fileName; } }
  public string FromUser { get { return UploadDetails?.fromUser; } }
  public string ToUser { get { return UploadDetails?.toUser; } }

  public bool AutoQueued
  {
    get
    {
      return _autoQueued;
    }
    set
    {
      if (_autoQueued == value) { return; }
      _autoQueued = value;
      OnPropertyChanged(nameof(AutoQueued));
      OnPropertyChanged(nameof(StateText));
    }
  }
  public DownloadState State
  {
    get
    {
      return _state;
    }
    set
    {
      if (_state == value) { return; }
      _state = value;
      OnPropertyChanged(nameof(State));
      OnPropertyChanged(nameof(StateText));
    }
  }

  /// <summary>
  /// Wrapps DownloadState.toString and appends ".." if a cancel request is pending.
  /// </summary>
  public string StateText
  {
    get
    {
      // "Cancel.." shows while a cancel is pending and the state still orders before Canceled, so
      // this relies on DownloadState's member order.
      if (RequestCancel && _state < DownloadState.Canceled) { return "Cancel.."; }
      // Queued, Wait and Retry all show the same label, so the UI does not tell waiting or
      // retrying jobs apart from queued ones. Example: state Retry with AutoQueued true shows
      // "Auto-Queued".
      if ((_state == DownloadState.Queued) || (_state == DownloadState.Wait) || (_state == DownloadState.Retry)) 
        return AutoQueued ? "Auto-Queued" : "Queued";
      return _state.ToString();
    }
  }

  public DownloadPrio Priority
  {
    get
    {
      return _priority;
    }
    set
    {
      if (_priority == value) { return; }
      _priority = value;
      OnPropertyChanged(nameof(Priority));
    }
  }

  /// <summary>
  /// Unlike most setters here, RequestPause and HasChecksumError raise no PropertyChanged, so
  /// bindings to them do not refresh on change.
  /// </summary>
  public bool RequestPause
  {
    get
    {
      return _requestPause;
    }
    set
    {
      _requestPause = value;
    }
  }

  public bool HasChecksumError
  {
    get
    {
      return _hasChecksumError;
    }
    set
    {
      _hasChecksumError = value;
    }
  }

  public string FromUserIPs
  {
    get { return fromUserIPs ?? string.Empty; }
  }
  public string ToUserIPs
  {
    get { return toUserIPs ?? string.Empty; }
  }

  #region progress display

  public double Progress
  {
    get
    {
      return _progress;
    }
    set
    {
      // An unchanged value still refreshes ProgressText on a complete job, because completion
      // changes the text without changing the number.
      if (_progress == value)
      {
        if (IsComplete) { OnPropertyChanged(nameof(ProgressText)); }
        return;
      }
      _progress = value;
      OnPropertyChanged(nameof(Progress));
      OnPropertyChanged(nameof(ProgressText));
    }
  }

  public string ProgressText
  {
    get
    {
      // Progress is a fraction shown with P0, so 0.996 would print as 100 %. An incomplete job at
      // 0.995 or more therefore shows "? %" instead, as does any negative value.
      if (!IsComplete && (_progress >= 99.5 / 100)) { return "? %"; }
      if (_progress >= 0) { return _progress.ToString("P0"); }
      return "? %";
    }
  }

  #endregion

  public bool RequestCancel
  {
    get
    {
      return _requestCancel;
    }
    set
    {
      if (_requestCancel == value) { return; }
      _requestCancel = value;
      OnPropertyChanged(nameof(RequestCancel));
      OnPropertyChanged(nameof(StateText));
    }
  }

  public bool DeleteFileAfterCancel { get; set; }

  public int RetryCount
  {
    get
    {
      return _retrycount;
    }
  }

  /// <summary>
  /// Current Retry-Level
  /// </summary>
  public int RetryLevel
  {
    get
    {
      return _retrylevel;
    }
  }

  /// <summary>
  /// Time when to retry.
  /// </summary>
  public DateTime RetryAt
  {
    get
    {
      return _retryAt;
    }
  }

  /// <summary>
  /// Increments RetryCount and RetryLevel,
  /// updates RetryAt from given parameter.
  /// </summary>
  /// <param name="at"></param>
  /// <returns>New Retry level</returns>
  public int NextRetry(DateTime at)
  {
    // RetryCount grows for the life of the job, while RetryLevel goes back to 0 through
    // ResetRetryLevel. For example, after three retries and a reset, the count is 3 and the level
    // is 0.
    _retrycount++;
    _retrylevel++;
    _retryAt = at;
    OnPropertyChanged(nameof(RetryCount));
    OnPropertyChanged(nameof(RetryLevel));
    OnPropertyChanged(nameof(RetryAt));
    return RetryLevel;
  }

  internal void ResetRetryLevel()
  {
    if (_retrylevel == 0) { return; }
    _retrylevel = 0;
    OnPropertyChanged(nameof(RetryLevel));
  }

  /// <summary>
  /// Returns the current mirror server to use.
  /// </summary>
  public int UseMirror
  {
    get
    {
      return _useMirror;
    }
  }

  public bool RetryMaster
  {
    get
    {
      return _retryMaster;
    }
  }

  internal void SelectMirror(int index, bool retryMasterServer)
  {
    // With content mirrors set, the index must be below their count; without them it is checked
    // against DetailMirrors, and with neither list set every index throws. Example: three content
    // mirrors allow indexes 0 to 2, and 3 throws IndexOutOfRangeException.
    if ((index < 0) || ((ContentMirrors != null) && (index >= ContentMirrors.Count)) || (ContentMirrors == null && (DetailMirrors == null || index >= DetailMirrors.Count))) { throw new IndexOutOfRangeException(nameof(index)); }

    // The two values are updated separately, and each raises its own notification only when it
    // changes.
    if (_retryMaster != retryMasterServer)
    {
      _retryMaster = retryMasterServer;
      OnPropertyChanged(nameof(RetryMaster));
    }

    if (_useMirror != index)
    {
      _useMirror = index;
      OnPropertyChanged(nameof(UseMirror));
    }
  }

  public bool IsComplete
  {
    // Complete means a status is attached and its checksum is non-empty; a null status, or a null
    // or empty checksum, gives false.
    get { return UploadStatus is {checksum.Length: > 0}; }
  }

  public char IsComplete_X
  {
    get { return IsComplete ? 'x' : '-'; }
  }

  /// <summary>
  /// Status changes are forwarded only while the job is complete, so edits to an incomplete status
  /// raise nothing here.
  /// </summary>
  private void FileStatusModified(object sender, PropertyChangedEventArgs args)
  {
    if (IsComplete)
    {
      OnPropertyChanged(nameof(IsComplete));
      OnPropertyChanged(nameof(IsComplete_X));
      OnPropertyChanged(nameof(ProgressText));
    }
  }

  #region INotifyPropertyChanged

  public event PropertyChangedEventHandler PropertyChanged;

  protected void OnPropertyChanged(string name)
  {
    if (PropertyChanged != null)
    {
      PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
  }

  /// <summary>
  /// Maps a child's property name onto this class by capitalizing its first letter, so "fileName"
  /// becomes "FileName". It re-raises the name only if DownloadJob has a public property of that
  /// name, and drops all other names.
  /// </summary>
  protected void ChildPropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    if (PropertyChanged == null) { return; }

    string propertyName = e.PropertyName;
    if (!string.IsNullOrEmpty(propertyName))
    {
      if (propertyName.Length < 2)
      {
        propertyName = propertyName.ToUpper();
      }
      else
      {
        propertyName = char.ToUpper(propertyName[0]) + propertyName.Substring(1);
      }

      if (GetType().GetProperty(propertyName) != null)
      {
        OnPropertyChanged(propertyName);
      }
    }
  }

  #endregion

}
