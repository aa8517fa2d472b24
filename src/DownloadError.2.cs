using System;

namespace DentalShareDownload
{
	/// <summary>
	/// Represents the response of the DentalShare Intranet Service download method. 
	/// </summary>
	internal class DownloadError
	{
		/// <summary>
		/// represents a DownloadError object of successful download
		/// </summary>
		public static readonly DownloadError Success = new DownloadError(true);

		/// <summary>
		/// A split on both characters with empty entries removed accepts CRLF, LF or CR line ends.
		/// </summary>
		private static readonly char[] _LineSep = "\r\n".ToCharArray();
		private static readonly char[] _KeySep = "=".ToCharArray();

		// return code of soap call - also set in special method for success, so never null
		private string _returnCode = "";
		private DownloadContinueCode _continueCode;
		// more response properties which are not set by loacl aborts, so we provide
		// empty defaults - no need to set always at construction - so we do not 
		// need nor want a full success ctor
		private string _fileId = "";
		private string _sessionId = "";
		private long _resumeOn = -1;
		private long _fileLength = -1;
		private string _checksum = "";
		private string _message = "";
		private string _others = "";


		/// <summary>
		/// Success only
		/// </summary>
		private DownloadError(bool success)
		{
			if (!success)
			{
				throw new ArgumentException("success must be true", "success");
			}

			_returnCode = "Success";
			_continueCode = DownloadContinueCode.Continue;
		}

		/// <summary>
		/// Ctor for web service response
		/// </summary>
		public DownloadError(string response)
		{
			// A reply must contain at least one character; an empty reply is rejected like null.
			if (string.IsNullOrEmpty(response))
				throw new ArgumentNullException("response");

			foreach (string line in response.Split(_LineSep, StringSplitOptions.RemoveEmptyEntries))
			{
				// The split stops at the first '=', so a value may itself contain '=' characters.
				string[] t = line.Split(_KeySep, 2);
				if (t.Length != 2)
				{
					// Lines without '=' are kept, each prefixed by a newline, so nothing in the
					// reply is lost.
					_others += Environment.NewLine + line;
					continue;
				}
				string key = t[0].Trim();
				string value = t[1].Trim();

				switch (key)
				{
					case "rc":
						_returnCode = value;
						break;
					case "cc":
						// An unknown or malformed code maps to Undefined instead of throwing; with
						// no "cc" line the field keeps the enum default.
						_continueCode = TryParseEnum(value, DownloadContinueCode.Undefined);
						break;
					case "id":
						_fileId = value;
						break;
					case "sessionId":
						_sessionId = value;
						break;
					case "resumeOn":
						// Unlike cc, a non-numeric value here throws FormatException out of the
						// constructor.
						_resumeOn = Convert.ToInt64(value);
						break;
					case "fileLength":
						_fileLength = Convert.ToInt64(value);
						break;
					case "checksum":
						_checksum = value;
						break;
					case "message":
						// Repeated message lines are joined, each with a leading newline, so a
						// non-empty Message starts with a newline.
						_message = _message + Environment.NewLine + value;
						break;
					default:
						_others += Environment.NewLine + line;
						break;
				}
			}
		}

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

    	private static T ParseEnum<T>(string value)
    	{
			return (T) Enum.Parse(typeof(T), value);
    	}

		public string ReturnCode
		{
			get { return _returnCode; }
		}

		public DownloadContinueCode ContinueCode
		{
			get { return _continueCode; }
		}

		public string FileId
		{
			get { return _fileId; }
		}

		public string SessionId
		{
			get { return _sessionId; }
		}

		public long ResumeOn
		{
			get { return _resumeOn; }
		}

		public long FileLength
		{
			get { return _fileLength; }
		}

		public string Checksum
		{
			get { return _checksum; }
		}

		public string Message
		{
			get { return _message; }
		}

		public string Others
		{
			get { return _others; }
		}
    }
}
