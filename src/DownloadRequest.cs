using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DentalShareCommunication;
using DentalShareUtils;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DentalShareDownload
{
    /// <summary>
    /// This class represents an HTTP(S) region request to the exoshare server.
    /// The class is meant to handle only one request and the request is not
    /// repeatable. So there will always be a new instance for each request.
    /// </summary>
    class DownloadRequest : IDisposable
    {
        /// <summary>
        /// Enum for the type of answer we got from the exoshare server.
        /// </summary>
        public enum ResponseTypeEnum
        {
            Undefined,
            Data,
            ExoshareError,
            GeneralError
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Properties.Settings cfg = Properties.Settings.Default;
        private static readonly DentalShareSettingsUtil dsCfg = DentalShareSettingsUtil.Instance;

        /// <summary>
        /// Template for message (header) part.
        /// </summary>
        private static string MetaDataTemplate = "Content-Disposition: form-data; name=\"{0}\"" +
          Environment.NewLine + Environment.NewLine;

        /// <summary>
        /// the HttpClient for all our download stuff
        /// </summary>
        private readonly HttpClient httpClient;

        /// <summary>
        /// the multipart content of the request
        /// </summary>
        private readonly MultipartFormDataContent msgContent;

        /// <summary>
        /// the HttpRequestMessage
        /// </summary>
        private readonly HttpRequestMessage httpRequestMessage;

        /// <summary>
        /// token used for thread safe startup of the request
        /// </summary>
        private readonly object startToken = new object();

        /// <summary>
        /// CancellationTokenSouce to cancel or timeout an http request
        /// </summary>
        private readonly CancellationTokenSource cancelTokenSrc = new CancellationTokenSource();

        /// <summary>
        /// the http request task
        /// </summary>
        private Task<HttpResponseMessage> requestTask = null;

        /// <summary>
        /// The http response headers.
        /// </summary>
        private HttpResponseMessage response = null;

        /// <summary>
        /// the http stream we receive.
        /// </summary>
        private Stream responseStream = null;

        /// <summary>
        /// information about the type of the response.
        /// </summary>
        private ResponseTypeEnum responseType = ResponseTypeEnum.Undefined;

        /// <summary>
        /// Exoshare error in case of a non-data response.
        /// </summary>
        private DownloadError error = null;

        /// <summary>
        /// how many Bytes have been transferred since last request.
        /// </summary>
        private double currentRate = 0.0;

        /// <summary>
        /// how many bytes have been downloaded so far or are resumed.
        /// </summary>
        private long bytesDone = 0;

        private System.Diagnostics.Stopwatch upTime = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch idleTime = new System.Diagnostics.Stopwatch();

        private KeyParameter aesParams = null;
        private IBufferedCipher aesCipher = CipherUtilities.GetCipher("AES/CBC/PKCS7PADDING");
        private SecureRandom random = new SecureRandom();

        private bool _disposed = false;

        /// <summary>
        /// Builds the POST for one file and sends it at once, so every instance is already in
        /// flight after construction. Throws ApplicationException when the session is null or not
        /// logged in.
        /// </summary>
        public DownloadRequest(Session session, DownloadJob info, long resumePos)
        {
            if (session == null || !session.IsLoggedin)
                throw new ApplicationException("Logged out");

            // The cipher must be set up for encryption before the form fields below are built,
            // because fileId and resumeOn are encrypted with it.
            InitCipher(session.SessionAes);

            this.httpClient = Session.HttpClient;

            string url = session.DownloadUrl;
            // Appending the current ticks in hex gives each request its own multipart boundary.
            var boundary = "==exoshare-data================" + DateTime.Now.Ticks.ToString("x") + "==";
            // sessionId goes as plain text. fileId and resumeOn are each encrypted with a random
            // 4-byte prefix.
            msgContent = new MultipartFormDataContent(boundary)
            {
                { new StringContent(session.SessionID), "sessionId" },
                { new ByteArrayContent(EncryptSeededValue(aesCipher, info.UploadID)), "fileId" },
                { new ByteArrayContent(EncryptSeededValue(aesCipher, resumePos.ToString())), "resumeOn" }
            };

            this.httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            this.httpRequestMessage.Content = msgContent;
            this.httpRequestMessage.Headers.ExpectContinue = session.HttpExpect100Continue;
            this.httpRequestMessage.Headers.ConnectionClose = !session.HttpKeepAlive;

            // Only a positive DownloadTimeout, in seconds, is applied to the request. Zero or less
            // sets none here.
            if (cfg.DownloadTimeout > 0)
                httpRequestMessage.SetTimeout(TimeSpan.FromSeconds(cfg.DownloadTimeout));

            log.Debug($"Request download of {info.FileName}, resuming at position {resumePos}");
            Start();
        }

        /// <summary>
        /// The key comes from the session's hex string. The IV is one zero-filled block, 16 bytes
        /// for AES.
        /// </summary>
        private void InitCipher(string sessionAes)
        {
            aesParams = new KeyParameter(Utils.HexStrToBytes(sessionAes));
            var iv = new byte[aesCipher.GetBlockSize()];
            var cParams = new ParametersWithIV(aesParams, iv);
            aesCipher.Init(true, cParams);
        }

        /// <summary>
        /// The 4 seed bytes and the value are encrypted as one stream, so the receiver must drop
        /// the first 4 decrypted bytes, as the Error getter does. For example, a 20-byte UploadID
        /// plus 4 seed bytes is 24 bytes, and PKCS7 pads that to 32. DoFinal also resets the
        /// cipher, so the next field starts again from the same key and IV.
        /// </summary>
        private byte[] EncryptSeededValue(IBufferedCipher aesCipher, string value)
        {
            var seedBytes = aesCipher.ProcessBytes(random.GenerateSeed(4));
            var encBytes = aesCipher.DoFinal(Encoding.UTF8.GetBytes(value));

            // 4 bytes are less than one block, so ProcessBytes can return no output. In that case
            // all ciphertext comes from DoFinal.
            if (seedBytes != null)
                return seedBytes.Concat(encBytes).ToArray();

            return encBytes;
        }

        /// <summary>
        /// Start the download stream.
        /// </summary>
        /// <returns>The Task object</returns>
        private Task<HttpResponseMessage> Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            // The lock keeps concurrent callers from issuing SendAsync twice.
            lock (startToken) // !!! this is a bit hacky; the request task will be initially started by the`HttpClient`,
                {             //                                  the task object is available only AFTER `SendAsync`
                if (requestTask == null)
                {
                    log.Debug("Open download connection to " + httpRequestMessage.RequestUri.AbsoluteUri);
                    // Both clocks start before sending, so UpTime includes the wait for the
                    // response headers.
                    upTime.Start();
                    idleTime.Start();
                    requestTask = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cancelTokenSrc.Token);
                    // When the headers arrive, the idle clock restarts to time the first data
                    // block. On failure or cancellation both clocks stop, which freezes UpTime and
                    // IdleTime.
                    requestTask.ContinueWith(r => { if (r.IsCompletedSuccessfully) { idleTime.Restart(); } else { idleTime.Stop(); upTime.Stop(); } });
                }
            }
            return requestTask;
        }

        /// <summary>
        /// Cancel a running request if not already cancelled.
        /// </summary>
        public void Cancel()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            // Has no effect before the request starts or after its task has ended. Otherwise it
            // blocks until the task ends; WaitAny does not rethrow the cancellation.
            if (requestTask != null && !requestTask.IsCompleted)
            {
                log.Debug("Cancel UploadRequest");
                cancelTokenSrc.Cancel();
                Task.WaitAny(requestTask);
                log.Debug("UploadRequest canceled");
            }
        }

        /// <summary>
        /// Check if the request is completed.
        /// </summary>
        public bool IsCompleted
        {
            // True after success, fault or cancellation. False before the task exists.
            get { return requestTask?.IsCompleted ?? false; }
        }

        /// <summary>
        /// Check if the request has received a response.
        /// </summary>
        public bool HasResponse
        {
            // True whenever headers arrived, including HTTP error statuses, because SendAsync does
            // not fail on a status code.
            get { return requestTask?.IsCompletedSuccessfully ?? false; }
        }

        /// <summary>
        /// Check if the request has started.
        /// </summary>
        public bool Started
        {
            // Stays true after the clocks stop, since the elapsed time is kept.
            get { return upTime.ElapsedTicks > 0; }
        }

        /// <summary>
        /// The time since the request was issued.
        /// </summary>
        public TimeSpan UpTime
        { get { return upTime.Elapsed; } }

        /// <summary>
        /// The time since the last response data was received.
        /// </summary>
        public TimeSpan IdleTime
        { get { return idleTime.Elapsed; } }

        /// <summary>
        /// How many bytes have been transferred in total.
        /// </summary>
        public double TotalRate
        {
            get {
                TimeSpan upTime = UpTime;
                if (upTime == TimeSpan.Zero)
                    return 0;
                // Bytes per second over the whole uptime, header wait included. For example,
                // 5,000,000 bytes in 10 s gives 500,000 B/s. bytesDone counts only bytes read by
                // this request; resumePos is never added.
                return bytesDone / upTime.TotalSeconds;
            }
        }
        /// <summary>
        /// How many bytes have been transferred since last request.
        /// </summary>
        public double CurrentRate
        {
            get { return currentRate; }
        }
        /// <summary>
        /// Rate of one block is its bytes divided by the time since the previous block. For
        /// example, 65536 bytes after 0.5 s gives 131072 B/s. A zero interval is treated as one
        /// second to avoid dividing by zero.
        /// </summary>
        private double AdjustCurrentRate(int bytes)
        {
            TimeSpan idleTime = IdleTime;
            if (idleTime == TimeSpan.Zero)
                currentRate = bytes / 1.0;  // assume 1 second
            else
                currentRate = bytes / idleTime.TotalSeconds;

            return currentRate;
        }

        public ResponseTypeEnum ResponseType
        {
            get
            {
                // Cached after the first evaluation. Reading it blocks until the headers are
                // available.
                if (ResponseTypeEnum.Undefined == responseType)
                {
                    switch (Response.Content.Headers.ContentType?.MediaType)
                    {
                        case "application/octet-stream":
                            responseType = ResponseTypeEnum.Data;
                            break;
                        case "application/exoshare":
                            responseType = ResponseTypeEnum.ExoshareError;
                            break;
                        default:
                            responseType = ResponseTypeEnum.GeneralError;
                            break;
                    }
                }
                return responseType;
            }
        }

        /// <summary>
        /// Blocks on the request task. Result throws AggregateException if the request faulted or
        /// was cancelled.
        /// </summary>
        private HttpResponseMessage Response
      {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().FullName);

                if (response == null)
                {
                    response = requestTask.Result;
                }
                return response;
            }
        }

        private Stream ResponseStream
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().FullName);

                if (responseStream == null)
                {
                    // Opened once and cached, so the head reads and ReadBlock share one stream
                    // position.
                    responseStream = Response.Content.ReadAsStream();
                }
                return responseStream;
            }
        }

        /// <summary>
        /// Check if the response has a download error and give that error.
        /// </summary>
        public DownloadError Error
        {
            get
            {
                // Reads up to 4096 bytes of the body for error responses. Those bytes are then no
                // longer available to ReadBlock.
                if (error == null)
                {
                    switch (ResponseType)
                    {
                        case ResponseTypeEnum.ExoshareError:
                            var buffer = new byte[4096];
                            int bytesRead = ReadResponseHead(buffer);  // read dir head
                            // The cipher switches to decryption here. Its encryption use ended
                            // when the form fields were built.
                            aesCipher.Init(false, aesParams);
                            var data = aesCipher.DoFinal(buffer, 0, bytesRead);
                            error = new DownloadError(Response.StatusCode, Response.ReasonPhrase, Encoding.UTF8.GetString(data, 4, data.Length - 4));
                            break;
                        case ResponseTypeEnum.GeneralError:
                            var buff = new byte[4096];
                            int bytes = ReadResponseHead(buff);  // read dir head
                            error = new DownloadError(Response.StatusCode, Response.ReasonPhrase, Encoding.UTF8.GetString(buff, 0, bytes));
                            // A plain-text body that yields both a ContinueCode and a ReturnCode
                            // is treated as an Exoshare error from now on, because responseType
                            // stays cached.
                            if (error.ContinueCode != DownloadContinueCode.Undefined && !string.IsNullOrEmpty(error.ReturnCode))
                                responseType = ResponseTypeEnum.ExoshareError;
                            break;
                        default:
                            error = DownloadError.Success;
                            break;
                    }
                }
                return error;
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. Stops at a full buffer
        /// or at end of stream, so longer bodies are cut at the buffer size.
        /// </summary>
        private int ReadResponseHead(byte[] buffer)
        {
            int totalBytesRead = 0;
            int bytesRead = 0;
            while (totalBytesRead < buffer.Length && (bytesRead = ResponseStream.Read(buffer, totalBytesRead, buffer.Length - totalBytesRead)) > 0)
            {
                totalBytesRead += bytesRead;
            }
            return totalBytesRead;
        }

        /// <summary>
        /// Valid only for Data responses. A return of 0 marks end of stream and stops both clocks,
        /// which freezes TotalRate.
        /// </summary>
        public int ReadBlock(byte[] buffer, int offset, int count)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            if (ResponseType != ResponseTypeEnum.Data)
                throw new InvalidOperationException("No data received : " + ResponseType.ToString());

            int bytesRead = ResponseStream.Read(buffer, offset, count);
            if (bytesRead > 0)
            {
                bytesDone += bytesRead;
                AdjustCurrentRate(bytesRead);
                idleTime.Restart();
            }
            else
            {
                idleTime.Stop();
                upTime.Stop();
            }
            return bytesRead;
        }

        ~DownloadRequest()
        {
            // With false, this only marks the instance disposed and leaves managed objects alone.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing. The HttpClient is not disposed here because it is the
            // shared Session.HttpClient.
            if (!_disposed)
            {
                _disposed = true;
                // If disposing equals true, dispose all managed resources. A running request is
                // cancelled, and a response that was never read is disposed too.
                if (disposing)
                {
                    cancelTokenSrc.Cancel();
                    if (response == null && requestTask != null && requestTask.IsCompletedSuccessfully)
                        response = requestTask.Result;
                    if (response != null)
                        response.Dispose();
                    response = null;
                    if (responseStream != null)
                    {
                        responseStream.Close();
                        responseStream.Dispose();
                    }
                    responseStream = null;
                    httpRequestMessage.Dispose();
                    cancelTokenSrc.Dispose();
                }
            }
        }
    }
}
