/*
 * Holds the filter and admin settings of the download view as change-notifying properties. Each
 * setter returns early when the value is unchanged, so PropertyChanged fires only on real changes.
 * Changes to Recipient, FinishedOnly, IncludeIncomplete or ChangedSince also set FilterChanged to
 * true, a flag that stays set until a caller writes false. LastChange and AdminModeActive leave
 * that flag alone.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using DentalShareUtils;

namespace DentalShareDownload;

public class AppStatus : INotifyPropertyChanged
{
  private static readonly DentalShareDownload.Properties.Settings cfg = DentalShareDownload.Properties.Settings.Default;

  private string _recipient = string.Empty;
  private readonly bool _adminModeAllowed = true;
  private DateTime _changedSince = App.MinFileTime;
  private DateTime _lastChange = App.MinFileTime;
  private bool _filterchanged = false;
  private bool _adminModeActive = false;
  private bool _finishedOnly = false;

  public event PropertyChangedEventHandler PropertyChanged;

  protected void OnPropertyChanged(string name)
  {
    if (PropertyChanged != null)
    {
      PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
  }

  public string Recipient
  {
    get
    {
      return _recipient;
    }
    set
    {
      // Null or empty input is ignored, so once set the recipient can be replaced but never
      // cleared.
      if (string.IsNullOrEmpty(value)) { return; }
      if (_recipient.Equals(value)) { return; }
      _recipient = value;
      OnPropertyChanged(nameof(Recipient));
      FilterChanged = true;
    }
  }

  public bool AdminModeAllowed
  {
    get
    {
      return _adminModeAllowed;
    }
  }

  /// <summary>
  /// The stored flag is masked with _adminModeAllowed in both getter and setter. With the allowed
  /// flag false, setting true stores false and raises nothing.
  /// </summary>
  public bool AdminModeActive
  {
    get
    {
      return _adminModeAllowed && _adminModeActive;
    }
    set
    {
      if (_adminModeActive == (_adminModeAllowed & value)) { return; }
      _adminModeActive = _adminModeAllowed & value;
      OnPropertyChanged(nameof(AdminModeActive));
    }
  }

  public bool FinishedOnly
  {
    get
    {
      return _finishedOnly;
    }
    set
    {
      if (_finishedOnly == value) { return; }
      _finishedOnly = value;
      OnPropertyChanged(nameof(FinishedOnly));
      OnPropertyChanged(nameof(IncludeIncomplete));
      FilterChanged = true;
    }
  }

  /// <summary>
  /// This is the inverse view of _finishedOnly, and both setters raise both names so bindings to
  /// either stay in step. For example, setting IncludeIncomplete to false makes FinishedOnly true.
  /// </summary>
  public bool IncludeIncomplete
  {
    get
    {
      return !_finishedOnly;
    }
    set
    {
      if (_finishedOnly == !value) { return; }
      _finishedOnly = !value;
      OnPropertyChanged(nameof(FinishedOnly));
      OnPropertyChanged(nameof(IncludeIncomplete));
      FilterChanged = true;
    }
  }

  public DateTime ChangedSince
  {
    get
    {
      return _changedSince;
    }
    set
    {
      if (_changedSince == value) { return; }
      _changedSince = value;
      OnPropertyChanged(nameof(ChangedSince));
      FilterChanged = true;
    }
  }

  public DateTime LastChange
  {
    get
    {
      return _lastChange;
    }
    set
    {
      if (_lastChange == value) { return; }
      _lastChange = value;
      OnPropertyChanged(nameof(LastChange));
    }
  }

  /// <summary>
  /// Notifies only on a transition, so several filter edits before a reset raise FilterChanged
  /// once.
  /// </summary>
  public bool FilterChanged
  {
    get
    {
      return _filterchanged;
    }
    set
    {
      if (_filterchanged == value) { return; }
      _filterchanged = value;
      OnPropertyChanged(nameof(FilterChanged));
    }
  }

}
