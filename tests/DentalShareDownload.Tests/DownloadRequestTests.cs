/*
 * Runs DownloadRequest against HTTP servers on loopback. ServerFixture starts
 * DentalShareServer.Server over a temporary folder holding one 100000-byte upload, and xUnit
 * shares one instance among all tests of the class. ScriptedServer is a bare HttpListener whose
 * download reply each test writes itself. The tests cover full and resumed reads, server error
 * replies, an ended session, cancelling while the server is silent, a reply with no media type,
 * and a session that never logged in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DentalShareCommunication;
using DentalShareCommunication.DentalShareWSv2;
using Xunit;

namespace DentalShareDownload.Tests;

/// <summary>
/// The stand-in server on a free loopback port, with one upload.
/// </summary>
public sealed class ServerFixture : IDisposable
{
  public readonly string Url;
  /// <summary>
  /// Filled from Random with a fixed seed, so the bytes differ from each other and a read from a
  /// wrong offset shows up.
  /// </summary>
  public readonly byte[] Content = new byte[100000];
  private readonly string folder = Directory.CreateTempSubdirectory("uploads").FullName;
  private readonly DentalShareServer.Server server;

  public ServerFixture()
  {
    new Random(1).NextBytes(Content);
    // The file name is the upload ID that the tests request.
    File.WriteAllBytes(Path.Combine(folder, "upload1"), Content);
    Url = FreeUrl();
    // One account written as domain, backslash, user, colon and password; the tests log in with
    // the same values.
    server = new DentalShareServer.Server(Url, folder, new[] { "dentalshare\\alice:secret" });
    server.Start();
  }

  public static string FreeUrl()
  {
    // Port 0 lets the system pick a free port. The probe is stopped at once so that the server can
    // bind that port.
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    string url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
    probe.Stop();
    return url;
  }

  public void Dispose()
  {
    server.Dispose();
    Directory.Delete(folder, true);
  }
}

/// <summary>
/// A server on a free loopback port that lets any user log in and answers each download as the
/// test says.
/// </summary>
public sealed class ScriptedServer : IDisposable
{
  public readonly Session Session;
  private readonly HttpListener listener = new HttpListener();

  public ScriptedServer(Action<HttpListenerResponse> answerDownload)
  {
    string url = ServerFixture.FreeUrl();
    listener.Prefixes.Add(url);
    listener.Start();
    Task.Run(async () =>
    {
      while (true)
      {
        HttpListenerContext context = await listener.GetContextAsync();
        // Each request runs in its own task, so a download handler that blocks does not hold up
        // the login or later requests.
        _ = Task.Run(() =>
        {
          if (context.Request.Url.AbsolutePath.EndsWith("login"))
          {
            // Login answers with the sessionId and sessionAes lines the Session reads, whatever
            // user name and password were sent.
            Write(context.Response, "sessionId=s1\nsessionAes=" + new string('0', 64) + "\n");
          }
          else
          {
            answerDownload(context.Response);
          }
          // The response is sent only after answerDownload returns, which in the cancel test waits
          // for the event.
          context.Response.Close();
        });
      }
    });
    Session = new Session(url);
    Assert.True(Session.Login("dentalshare", "alice", "secret"));
  }

  public static void Write(HttpListenerResponse response, string text)
  {
    byte[] body = Encoding.UTF8.GetBytes(text);
    response.OutputStream.Write(body, 0, body.Length);
  }

  public void Dispose()
  {
    listener.Close();
  }
}

public class DownloadRequestTests : IClassFixture<ServerFixture>
{
  private readonly ServerFixture server;

  public DownloadRequestTests(ServerFixture server)
  {
    this.server = server;
  }

  private Session LoggedIn()
  {
    var session = new Session(server.Url);
    Assert.True(session.Login("dentalshare", "alice", "secret"));
    return session;
  }

  private static DownloadJob Job(string uploadId)
  {
    return new DownloadJob(new uploadInfo { id = uploadId }, "alice");
  }

  /// <summary>
  /// ReadBlock returning 0 marks the end of the body.
  /// </summary>
  private static byte[] ReadAll(DownloadRequest request)
  {
    var data = new MemoryStream();
    var buffer = new byte[8192];
    int read;
    while ((read = request.ReadBlock(buffer, 0, buffer.Length)) > 0)
    {
      data.Write(buffer, 0, read);
    }
    return data.ToArray();
  }

  [Fact]
  public void DownloadsTheFileFromTheResumePosition()
  {
    Session session = LoggedIn();

    using (var request = new DownloadRequest(session, Job("upload1"), 0))
    {
      // Success is checked by reference against the shared DownloadError.Success instance.
      Assert.Same(DownloadError.Success, request.Error);
      Assert.Equal(server.Content, ReadAll(request));
    }
    // A resume position of 60000 yields the last 40000 bytes.
    using (var request = new DownloadRequest(session, Job("upload1"), 60000))
    {
      Assert.Equal(server.Content[60000..], ReadAll(request));
    }
  }

  [Fact]
  public void AnUnknownUploadGivesTheServersError()
  {
    using (var request = new DownloadRequest(LoggedIn(), Job("unknown"), 0))
    {
      // The server's rc, cc and message reach Error. With no file body to read, ReadBlock then
      // throws InvalidOperationException.
      Assert.Equal(DownloadRequest.ResponseTypeEnum.ExoshareError, request.ResponseType);
      Assert.Equal("FileNotFound", request.Error.ReturnCode);
      Assert.Equal(DownloadContinueCode.Stop, request.Error.ContinueCode);
      Assert.Contains("No upload with this id", request.Error.Message);
      Assert.Throws<InvalidOperationException>(() => request.ReadBlock(new byte[10], 0, 10));
    }
  }

  [Fact]
  public void AnEndedSessionAsksForALogin()
  {
    Session session = LoggedIn();
    // Logs out directly through the static HttpClient, so the Session object still holds the now
    // ended SessionID.
    var logout = new FormUrlEncodedContent(new Dictionary<string, string> { { "sessionId", session.SessionID } });
    Session.HttpClient.Send(new HttpRequestMessage(HttpMethod.Post, server.Url + "logout") { Content = logout }).EnsureSuccessStatusCode();

    using (var request = new DownloadRequest(session, Job("upload1"), 0))
    {
      Assert.Equal(DownloadContinueCode.Login, request.Error.ContinueCode);
      Assert.Equal(DownloadRequest.ResponseTypeEnum.ExoshareError, request.ResponseType);
    }
  }

  [Fact]
  public void CancelEndsARequestThatWaitsForTheServer()
  {
    // The download handler blocks on this event, so the request is still waiting when Cancel runs:
    // IsCompleted must be true and HasResponse false. The finally releases the handler so its task
    // can end.
    var answer = new ManualResetEventSlim();
    using (var server = new ScriptedServer(response => answer.Wait()))
    {
      try
      {
        using (var request = new DownloadRequest(server.Session, Job("upload1"), 0))
        {
          request.Cancel();
          Assert.True(request.IsCompleted);
          Assert.False(request.HasResponse);
        }
      }
      finally
      {
        answer.Set();
      }
    }
  }

  [Fact]
  public void AnAnswerWithoutAMediaTypeIsAGeneralError()
  {
    using (var server = new ScriptedServer(response =>
    {
      // The body holds rc and cc lines but no Content-Type is set. The request is classed as
      // GeneralError, yet the body still fills Error along with the HTTP status.
      response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
      ScriptedServer.Write(response, "rc=Busy\ncc=Retry\n");
    }))
    using (var request = new DownloadRequest(server.Session, Job("upload1"), 0))
    {
      Assert.Equal(DownloadRequest.ResponseTypeEnum.GeneralError, request.ResponseType);
      Assert.Equal("Busy", request.Error.ReturnCode);
      Assert.Equal(HttpStatusCode.ServiceUnavailable, request.Error.HttpCode);
    }
  }

  [Fact]
  public void NoRequestWithoutALogin()
  {
    var session = new Session(server.Url);
    Assert.False(session.Login("dentalshare", "alice", "wrong"));
    // After a failed login, the constructor throws ApplicationException instead of sending a
    // request.
    Assert.Throws<ApplicationException>(() => new DownloadRequest(session, Job("upload1"), 0));
  }
}
