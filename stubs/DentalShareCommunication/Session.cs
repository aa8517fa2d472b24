// Stand-in for the maker's server client library: a login session on the file-sharing server, with
// the members that the download client uses. It talks to the stand-in server's protocol (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace DentalShareCommunication
{
    public class Session
    {
        /// <summary>
        /// One client shared by all requests. Its own timeout is off: a request's timeout comes from
        /// SetTimeout.
        /// </summary>
        public static HttpClient HttpClient { get; } =
            new HttpClient(new TimeoutHandler { InnerHandler = new HttpClientHandler() }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string serverUrl;

        public Session(string serverUrl)
        {
            this.serverUrl = serverUrl.EndsWith("/") ? serverUrl : serverUrl + "/";
        }

        public string SessionID { get; private set; }

        /// <summary>
        /// The session's AES key in hex digits.
        /// </summary>
        public string SessionAes { get; private set; }

        public bool IsLoggedin { get { return SessionID != null; } }

        public string DownloadUrl { get { return serverUrl + "download"; } }

        public bool HttpExpect100Continue { get { return false; } }

        public bool HttpKeepAlive { get { return true; } }

        /// <summary>
        /// True when the server accepts the login, false when it refuses it. Throws when the server
        /// can't be reached or answers otherwise.
        /// </summary>
        public bool Login(string domain, string loginName, string password)
        {
            var form = new Dictionary<string, string> { { "domain", domain }, { "user", loginName }, { "password", password } };
            using (HttpResponseMessage response = Post("login", form))
            {
                if (response.StatusCode == HttpStatusCode.Forbidden) { return false; }
                response.EnsureSuccessStatusCode();

                string sessionId = null, sessionAes = null;
                using (var reader = new StreamReader(response.Content.ReadAsStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("sessionId=")) { sessionId = line.Substring("sessionId=".Length); }
                        if (line.StartsWith("sessionAes=")) { sessionAes = line.Substring("sessionAes=".Length); }
                    }
                }
                if (sessionId == null || sessionAes == null) { throw new HttpRequestException("Login answer without session"); }
                SessionAes = sessionAes;
                SessionID = sessionId;
                return true;
            }
        }

        /// <summary>
        /// Ends the session on the server; the session is dropped here even when that fails.
        /// </summary>
        public void Logout()
        {
            if (!IsLoggedin) { return; }
            try
            {
                Post("logout", new Dictionary<string, string> { { "sessionId", SessionID } }).Dispose();
            }
            finally
            {
                SessionID = null;
                SessionAes = null;
            }
        }

        private HttpResponseMessage Post(string command, Dictionary<string, string> form)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + command) { Content = new FormUrlEncodedContent(form) };
            return HttpClient.Send(request);
        }
    }
}
