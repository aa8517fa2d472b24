/*
 * Holds the outcome of a download request, parsed from a plain-text server response of key=value
 * lines into typed fields plus the HTTP status and reason. Success is a shared instance with
 * return code "Success" and continue code Continue, and its HTTP code is the default zero. Fields
 * not present in a response keep their defaults: empty strings, and -1 for ResumeOn and
 * FileLength.
 */
using System;
using System.Net;

namespace DentalShareDownload;

internal class DownloadError
{
  /// <summary>
  /// Splitting on each of these characters and dropping empty entries handles CRLF, LF and CR line
  /// ends alike.
  /// </summary>
  private static readonly char[] _LineSep = "\r\n".ToCharArray();
  private static readonly char[] _KeySep = "=".ToCharArray();

  public string ReturnCode { get { return _returnCode; } }
  public DownloadContinueCode ContinueCode { get { return _continueCode; } }
  public string FileId { get { return _fileId; } }
  public string SessionId { get { return _sessionId; } }
  public long ResumeOn { get { return _resumeOn; } }
  public long FileLength { get { return _fileLength; } }
  public string Checksum { get { return _checksum; } }
  public string Message { get { return _message; } }
  public string Others { get { return _others; } }
  public int HttpCodeNum { get { return Convert.ToInt32(_httpCode); } }
  public HttpStatusCode HttpCode { get { return _httpCode; } }
  public string HttpReasonPhrase { get { return _httpReasonPhrase; } }

  public static readonly DownloadError Success = new DownloadError(true);

  #region Commands
  private string _returnCode = "";
  private DownloadContinueCode _continueCode;
  private HttpStatusCode _httpCode;
  private string _httpReasonPhrase;
  private string _fileId = "";
  private string _sessionId = "";
  private long _resumeOn = -1;
  private long _fileLength = -1;
  private string _checksum = "";
  private string _message = "";
  private string _others = "";
  #endregion

  // Success result constructor
  private DownloadError(bool success)
  {
    if (!success) throw new ArgumentException("success must be true", nameof(success));
    _returnCode = "Success";
    _continueCode = DownloadContinueCode.Continue;
  }

  /// <summary>
  /// Each recognized key overwrites its field, so a repeated key keeps its last value, except
  /// message, which appends each value after a newline. Example:
  /// "rc=E1\r\ncc=Continue\r\nresumeOn=1024" sets ReturnCode "E1", ContinueCode Continue and
  /// ResumeOn 1024, while FileLength stays -1.
  /// </summary>
  public DownloadError(HttpStatusCode httpCode, string reason, string response)
  {
    if (string.IsNullOrEmpty(response)) throw new ArgumentNullException(nameof(response));

    _httpCode = httpCode;
    _httpReasonPhrase = reason;

    foreach (string keyvalue in response.Split(_LineSep, StringSplitOptions.RemoveEmptyEntries))
    {
      // Limiting the split to two parts keeps any further '=' inside the value. A line with no '='
      // goes to Others as it stands.
      string[] split = keyvalue.Split(_KeySep, 2);
      if (split.Length != 2) { _others += Environment.NewLine + keyvalue; continue; }
      string key = split[0].Trim();
      string value = split[1].Trim();
      switch (key)
      {
        case "rc":
          _returnCode = value;
          break;
        case "cc":
          _continueCode = TryParseEnum<DownloadContinueCode>(value, DownloadContinueCode.Undefined);
          break;
        case "id":
          _fileId = value;
          break;
        case "sessionId":
          _sessionId = value;
          break;
        case "resumeOn":
          // Convert.ToInt64 throws on non-numeric text, and that exception leaves the constructor.
          _resumeOn = Convert.ToInt64(value);
          break;
        case "fileLength":
          _fileLength = Convert.ToInt64(value);
          break;
        case "checksum":
          _checksum = value;
          break;
        case "message":
          _message += Environment.NewLine + value;
          break;
        default:
          _others += Environment.NewLine + keyvalue;
          break;
      }
    }
  }

  /// <summary>
  /// Any exception from Enum.Parse, such as one for an unknown name, returns the fallback.
  /// Enum.Parse also accepts numeric strings, so "cc=5" yields the member with value 5, defined or
  /// not.
  /// </summary>
  private static T TryParseEnum<T>(string value, T fallback)
  {
    try
    {
      return ParseEnum<T>(value);
    }
    catch
    {
      return fallback;
    }
  }

  /// <summary>
  /// Parses an enum value from its name string.
  /// </summary>
  /// <typeparam name="T">The enum type.</typeparam>
  /// <param name="value">The name of the enum value.</param>
  /// <returns>The enum value.</returns>
  private static T ParseEnum<T>(string value)
  {
    return (T) Enum.Parse(typeof(T), value);
  }

}
