/*
 * Builds and sends an AES-encrypted multipart POST that asks the server for a file, optionally
 * resuming at a byte offset, then reads the reply as raw data or as an error. The constructor does
 * all the sending: it configures the HttpWebRequest from the session and settings, encrypts the
 * file id and resume position with the session key, writes the body and starts the clock. The
 * response is only fetched when ResponseType, Error or ReadBlock first touches it, and its content
 * type decides which of data or error is available. Timestamps feed UpTime, IdleTime and both rate
 * figures, and Dispose closes the response and its stream.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using log4net;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using System.Text;

using DentalShareCommunication;
using DentalShareUtils;

namespace DentalShareDownload
{
	internal class DownloadRequest : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly DentalShareDownload.Properties.Settings cfg = DentalShareDownload.Properties.Settings.Default;
		private static readonly DentalShareSettingsUtil dsCfg = DentalShareSettingsUtil.Instance;

		/// <summary>
		/// The {0} placeholder takes the field name; the two trailing newlines form the blank line
		/// that separates a part's header from its value.
		/// </summary>
		static string MetaDataTemplate = "Content-Disposition: form-data; name=\"{0}\"" + Environment.NewLine + Environment.NewLine;

		private readonly HttpWebRequest httpRequest;
		private readonly byte[] requestMsgBytes;

		private HttpWebResponse response;
		private Stream respStream;

		/// <summary>
		/// MinValue means "not yet happened": starttime is set in the constructor, lastwrite after
		/// the body is sent, resulttime when the response arrives, lastread after each non-empty
		/// read.
		/// </summary>
		private DateTime starttime = DateTime.MinValue;
		private DateTime lastwrite = DateTime.MinValue;
		private DateTime resulttime = DateTime.MinValue;
		private DateTime lastread = DateTime.MinValue;

		public DownloadRequest(Session session, DownloadJob info, long resumePos)
		{
			if (null == session || !session.IsLoggedin) throw new ApplicationException("Logged out");

			// Setup download request
			httpRequest = (HttpWebRequest)WebRequest.Create(Utils.AdjustToProxy(session.DownloadUrl, cfg.UseLocalProxy));

			// Setup multipart body
			var boundary = "#==solretor-data================" + DateTime.Now.Ticks.ToString("x") + "==#";
			// Starting with a newline lets each boundary also end the previous part's value; the
			// end marker adds the closing "--".
			var BOUNDARY = Environment.NewLine + "--" + boundary + Environment.NewLine;
			var BOUNDARYEND = Environment.NewLine + "--" + boundary + "--";

			// Common settings
			httpRequest.Method = "POST";
			httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;
			// Streamed sessions send chunked without buffering; otherwise the body is buffered so
			// its length is known up front.
			httpRequest.SendChunked = session.RecvDataStreamed;
			httpRequest.AllowWriteStreamBuffering = !session.RecvDataStreamed;
			httpRequest.KeepAlive = session.HttpKeepAlive;
			httpRequest.ServicePoint.Expect100Continue = session.HttpExpect100Continue;

			if (cfg.DownloadTimeout > 0)
			{
				// The setting is in seconds; when it is zero or negative the request keeps its
				// default timeouts.
				httpRequest.ReadWriteTimeout = cfg.DownloadTimeout * 1000;
				httpRequest.Timeout = cfg.DownloadTimeout * 1000;
			}

			if (null != httpRequest.Proxy) httpRequest.PreAuthenticate = true;
			if (null != Session.ProxyAuthHeader) httpRequest.Headers.Add(Session.ProxyAuthHeader.Headers);

			// User agent
			httpRequest.UserAgent = Session.UserAgent;

			if (!session.IsLoggedin) throw new ApplicationException("Logged out");

			// Initialize encryptor
			var aesKeyBytes = Utils.HexStrToBytes(session.SessionAes);
			aesParams = new KeyParameter(aesKeyBytes);
			// The IV is a zero-filled array one cipher block long.
			var ivBytes = new byte[aesCipher.GetBlockSize()];
			ICipherParameters cp = new ParametersWithIV(aesParams, ivBytes);
			// aesCipher is created by its field initializer, which runs before this constructor
			// body, so it can be initialised here for encryption.
			aesCipher.Init(true, cp);

			// Now create actual message
			using (var msgBytes = new MemoryStream())
			{
				using (StreamWriter writer = new StreamWriter(msgBytes))
				{
					writer.Write(BOUNDARY);
					writer.Write(MetaDataTemplate, "sessionId");
					writer.Write(session.SessionID);
					writer.Write(BOUNDARY);
					writer.Write(MetaDataTemplate, "fileId");

					// Flushing first keeps the text already written ahead of the raw cipher bytes
					// written straight into msgBytes.
					writer.Flush();

					// Four random bytes go ahead of each encrypted value; ProcessBytes can return
					// null because four bytes don't fill an AES block yet.
					byte[] result = aesCipher.ProcessBytes(random.GenerateSeed(4));
					if (null != result) msgBytes.Write(result, 0, result.Length);

					// DoFinal pads and resets the cipher, so the next field starts fresh. Example:
					// an id of 3 bytes plus the 4 random ones gives 7 bytes, padded to one 16-byte
					// block.
					result = aesCipher.DoFinal(Encoding.UTF8.GetBytes(info.UploadID));
					msgBytes.Write(result, 0, result.Length);

					writer.Write(BOUNDARY);
					writer.Write(MetaDataTemplate, "resumeOn");

					writer.Flush();

					result = aesCipher.ProcessBytes(random.GenerateSeed(4));
					if (null != result) msgBytes.Write(result, 0, result.Length);

					// The offset is sent as decimal text, e.g. 1048576 gives 7 bytes, plus 4
					// random ones, again one block.
					result = aesCipher.DoFinal(Encoding.UTF8.GetBytes(resumePos.ToString()));
					msgBytes.Write(result, 0, result.Length);

					writer.Write(BOUNDARYEND);
					writer.Flush();
				}

				// Disposing the writer closed msgBytes, but MemoryStream.ToArray still works on a
				// closed stream.
				requestMsgBytes = msgBytes.ToArray();
			}

			log.Debug("Open download connection to " + httpRequest.RequestUri.AbsoluteUri);

			starttime = DateTime.Now;
			lastwrite = starttime;

			// The request goes out inside the constructor, so network failures surface as
			// exceptions from new DownloadRequest.
			using (Stream s = httpRequest.GetRequestStream())
			{
				s.Write(requestMsgBytes, 0, requestMsgBytes.Length);
				s.Flush();
				s.Close();

				// Here IdleTime is measured from lastwrite, which equals starttime, so the rate
				// covers the whole send.
				AdjustCurrentRate(requestMsgBytes.Length);
				lastwrite = DateTime.Now;

				log.Debug("Request download of " + info.FileName + ", resuming at position " + resumePos + 
					", data rate: " + (CurrentRate / 1024).ToString("F") + " kB/s");
			}
		}

		public bool Started
		{
			get
			{
				return (DateTime.MinValue != starttime);
			}
		}

		public TimeSpan UpTime
		{
			get
			{
				if (DateTime.MinValue == starttime) return TimeSpan.Zero;
				// Until the response arrives UpTime keeps growing; afterwards it stays fixed at
				// start-to-response.
				if (DateTime.MinValue == resulttime) return DateTime.Now.Subtract(starttime);
				return resulttime.Subtract(starttime);
			}
		}

		public TimeSpan IdleTime
		{
			get
			{
				// Idle time counts from the latest read if any, else from when the request was
				// written.
				if (lastread > DateTime.MinValue) return DateTime.Now.Subtract(lastread);
				if (lastwrite > DateTime.MinValue) return DateTime.Now.Subtract(lastwrite);
				return TimeSpan.Zero;
			}
		}

		private long bytesDone = 0;

		public double TotalRate
		{
			get
			{
				TimeSpan up = UpTime;
				if (up == TimeSpan.Zero) return 0;
				// Example: 2097152 bytes over an UpTime of 4 s gives 524288 B/s.
				return bytesDone / up.TotalSeconds;
			}
		}

		private double currentRate = 0;

		public double CurrentRate
		{
			get
			{
				return currentRate;
			}
		}

		/// <summary>
		/// Rates one block over the time since the previous read or write; a zero gap counts as one
		/// second. Example: 8192 bytes 0.5 s after the last read gives 16384 B/s. Callers update
		/// lastread afterwards, not before.
		/// </summary>
		private double AdjustCurrentRate(int bytes)
		{
			TimeSpan idle = IdleTime;
			
			if (idle == TimeSpan.Zero) 
				currentRate = bytes / 1.0;
			else 
				currentRate = bytes / idle.TotalSeconds;

			return currentRate;
		}

		public bool HaveResponse
		{
			get
			{
				return httpRequest.HaveResponse;
			}
		}

		private bool _disposed;

		public enum ResponseTypeEnum { Undefined, Data, SolretorError, GeneralError };
		private ResponseTypeEnum responseType = ResponseTypeEnum.Undefined;

		public ResponseTypeEnum ResponseType
		{
			get
			{
				// Cached after the first evaluation; that first call goes through Response and may
				// block on GetResponse.
				if (ResponseTypeEnum.Undefined == responseType)
					switch (Response.ContentType)
					{
						// Matching is exact, so a content type carrying parameters falls through
						// to GeneralError.
						case "application/octet-stream":
							responseType = ResponseTypeEnum.Data;
							break;
						case "application/solretor":
							responseType = ResponseTypeEnum.SolretorError;
							break;
						default:
							responseType = ResponseTypeEnum.GeneralError;
							break;
					}

				return responseType;
			}
		}

		private HttpWebResponse Response
		{
			get
			{
				if (_disposed) throw new ObjectDisposedException(GetType().FullName);

				if (null == response)
				{
					// Fetched once and kept; resulttime stops UpTime from growing.
					response = (HttpWebResponse)httpRequest.GetResponse();
					resulttime = DateTime.Now;
				}

				return response;
			}
		}

		private Stream ResponseStream
		{
			get
			{
				if (_disposed) throw new ObjectDisposedException(GetType().FullName);
				if (null == respStream) respStream = Response.GetResponseStream();
				return respStream;
			}
		}

		private KeyParameter aesParams = null;
		/// <summary>
		/// One cipher serves both directions: the constructor encrypts with it and Error
		/// re-initialises it to decrypt.
		/// </summary>
		private IBufferedCipher aesCipher = CipherUtilities.GetCipher("AES/CBC/PKCS7PADDING");

		private DownloadError error;

		public DownloadError Error
		{
			get
			{
				// Reads at most 4096 bytes of the body once and caches the result.
				if (null == error)
					switch (ResponseType)
					{
						case ResponseTypeEnum.SolretorError:
							var buffer = new byte[4096];
							var count = ReadResponseHead(buffer);
							aesCipher.Init(false, aesParams);
							var crypted = aesCipher.DoFinal(buffer, 0, count);
							// The first four decrypted bytes are skipped, matching the four-byte
							// prefix used in requests.
							error =	new DownloadError(Encoding.UTF8.GetString(crypted, 4, crypted.Length - 4));
							break;

						case ResponseTypeEnum.GeneralError:
							buffer = new byte[4096];
							count = ReadResponseHead(buffer);
							error = new DownloadError(Encoding.UTF8.GetString(buffer, 0, count));
							break;

						default:
							error = DownloadError.Success;
							break;
					}

				return error;
			}
		}

		/// <summary>
		/// Returns 0 at end of stream; counters and timestamps change only when bytes arrive.
		/// </summary>
		public int ReadBlock(byte[] buffer, int offset, int count)
		{
			if (_disposed) throw new ObjectDisposedException(GetType().FullName);
			if (ResponseType != ResponseTypeEnum.Data) throw new InvalidOperationException("No data received : " + ResponseType);
			int read = ResponseStream.Read(buffer, offset, count);
			if (read > 0) 
			{
				bytesDone += read;
				AdjustCurrentRate(read);
				lastread = DateTime.Now;
			}
			return read;
		}

		/// <summary>
		/// Loops because one Read may return fewer bytes than asked; stops when the buffer is full
		/// or the stream ends.
		/// </summary>
		private int ReadResponseHead(byte[] buffer)
		{
			int count = 0;
			int numread = 0;
			while (count < buffer.Length &&
				   (numread = ResponseStream.Read(buffer, count, buffer.Length - count)) > 0)
				count += numread;
			return count;
		}


		private SecureRandom random = new SecureRandom();

		#region IDisposable

		~DownloadRequest()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Managed objects are closed only on an explicit Dispose; the finalizer path just marks
		/// the instance disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed) return;

			_disposed = true;

			if (disposing)
			{
				if (null != response)
				{
					response.Close();
					response.Dispose();
				}
				response = null;

				if (null != respStream)
				{
					respStream.Close();
					respStream.Dispose();
				}
				respStream = null;
			}
		}
		#endregion IDisposable
	}
}
