// Stand-in for the file-sharing server: login and logout of the users given on its command line
// (a plain stand-in of the sign-in service), and the download of the files in one folder, the
// upload id being the file name. The protocol is described in the README.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace DentalShareServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        /// <summary>Password by "domain\user".</summary>
        private readonly Dictionary<string, string> users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>AES key by session id.</summary>
        private readonly ConcurrentDictionary<string, byte[]> sessions = new ConcurrentDictionary<string, byte[]>();

        /// <param name="prefix">The address it answers, e.g. http://localhost:8080/</param>
        /// <param name="folder">The folder of the uploads, each under its id as file name.</param>
        /// <param name="logins">"domain\user:password" for each user.</param>
        public Server(string prefix, string folder, IEnumerable<string> logins)
        {
            this.folder = folder;
            listener.Prefixes.Add(prefix);
            foreach (string login in logins)
            {
                int colon = login.IndexOf(':');
                if (colon < 0) { throw new ArgumentException("A user is given as domain\\user:password: " + login); }
                users[login.Substring(0, colon)] = login.Substring(colon + 1);
            }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                string[] segments = context.Request.Url.Segments;
                switch (segments[segments.Length - 1])
                {
                    case "login":
                        Login(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)), response);
                        break;
                    case "logout":
                        sessions.TryRemove(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))["sessionId"] ?? "", out _);
                        Reply(response, HttpStatusCode.OK, "text/plain", new byte[0]);
                        break;
                    case "download":
                        Download(ReadMultipart(body, context.Request.ContentType), response);
                        break;
                    default:
                        Reply(response, HttpStatusCode.NotFound, "text/plain", Encoding.UTF8.GetBytes("rc=NotFound\nmessage=Unknown command\n"));
                        break;
                }
            }
            catch (Exception ex)
            {
                Reply(response, HttpStatusCode.InternalServerError, "text/plain", Encoding.UTF8.GetBytes("rc=ServerError\nmessage=" + ex.Message + "\n"));
            }
            finally
            {
                response.Close();
            }
        }

        private void Login(System.Collections.Specialized.NameValueCollection form, HttpListenerResponse response)
        {
            if (!users.TryGetValue(form["domain"] + "\\" + form["user"], out string password) || password != form["password"])
            {
                Reply(response, HttpStatusCode.Forbidden, "text/plain", Encoding.UTF8.GetBytes("rc=LoginFailed\nmessage=Login refused\n"));
                return;
            }
            string sessionId = Guid.NewGuid().ToString("N");
            byte[] key = RandomNumberGenerator.GetBytes(32);
            sessions[sessionId] = key;
            Reply(response, HttpStatusCode.OK, "text/plain", Encoding.UTF8.GetBytes("sessionId=" + sessionId + "\nsessionAes=" + Convert.ToHexString(key) + "\n"));
        }

        private void Download(Dictionary<string, byte[]> form, HttpListenerResponse response)
        {
            if (!sessions.TryGetValue(Encoding.UTF8.GetString(form["sessionId"]), out byte[] key))
            {
                Reply(response, HttpStatusCode.Forbidden, "text/plain", Encoding.UTF8.GetBytes("rc=SessionUnknown\ncc=Login\nmessage=Unknown session, please log in\n"));
                return;
            }
            string fileId = Decrypt(key, form["fileId"]);
            long resumeOn = long.Parse(Decrypt(key, form["resumeOn"]));
            string path = Path.Combine(folder, fileId);

            if (Path.GetFileName(fileId) != fileId || !File.Exists(path))
            {
                EncryptedError(key, response, HttpStatusCode.NotFound, "rc=FileNotFound\ncc=Stop\nid=" + fileId + "\nmessage=No upload with this id\n");
                return;
            }
            long fileLength = new FileInfo(path).Length;
            if (resumeOn < 0 || resumeOn > fileLength)
            {
                EncryptedError(key, response, HttpStatusCode.RequestedRangeNotSatisfiable,
                    "rc=ResumeOutOfRange\ncc=Retry\nid=" + fileId + "\nresumeOn=" + resumeOn + "\nfileLength=" + fileLength + "\nmessage=Resume position past the end\n");
                return;
            }

            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = fileLength - resumeOn;
            using (FileStream file = File.OpenRead(path))
            {
                file.Seek(resumeOn, SeekOrigin.Begin);
                file.CopyTo(response.OutputStream);
            }
        }

        /// <summary>
        /// The error lines, after 4 random bytes, encrypted like the request fields.
        /// </summary>
        private static void EncryptedError(byte[] key, HttpListenerResponse response, HttpStatusCode status, string lines)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] plain = [.. RandomNumberGenerator.GetBytes(4), .. Encoding.UTF8.GetBytes(lines)];
                Reply(response, status, "application/exoshare", aes.EncryptCbc(plain, new byte[16], PaddingMode.PKCS7));
            }
        }

        /// <summary>
        /// AES/CBC/PKCS7 with a zero IV; the 4 random bytes in front of the value are dropped.
        /// </summary>
        private static string Decrypt(byte[] key, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] plain = aes.DecryptCbc(data, new byte[16], PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain, 4, plain.Length - 4);
            }
        }

        private static void Reply(HttpListenerResponse response, HttpStatusCode status, string contentType, byte[] body)
        {
            response.StatusCode = (int)status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The parts of a multipart/form-data body by their field names.
        /// </summary>
        private static Dictionary<string, byte[]> ReadMultipart(byte[] body, string contentType)
        {
            string boundary = MediaTypeHeaderValue.Parse(contentType).Parameters.First(p => p.Name == "boundary").Value.Trim('"');
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] data = [.. "\r\n"u8, .. body];
            var parts = new Dictionary<string, byte[]>();

            int start = IndexOf(data, delimiter, 0);
            while (start >= 0)
            {
                int partStart = start + delimiter.Length;
                int next = IndexOf(data, delimiter, partStart);
                int headerEnd = IndexOf(data, "\r\n\r\n"u8.ToArray(), partStart);
                if (next < 0 || headerEnd < 0 || headerEnd > next) { break; }
                string headers = Encoding.UTF8.GetString(data, partStart, headerEnd - partStart);
                string name = Regex.Match(headers, "name=\"?([^\";\r\n]+)").Groups[1].Value;
                parts[name] = data[(headerEnd + 4)..next];
                start = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            int index = data.AsSpan(from).IndexOf(pattern);
            return index < 0 ? -1 : from + index;
        }
    }
}
