/*
 * Checks how DownloadError reads a server reply of key=value lines next to the HTTP status and
 * reason phrase, and that bad replies throw.
 */
using System;
using System.Net;
using Xunit;

namespace DentalShareDownload.Tests;

public class DownloadErrorTests
{
  [Fact]
  public void ReadsTheServerReply()
  {
    // Lines may end in \r\n or \n. Only the first = splits a line, so message=a=b gives a=b, and a
    // repeated message key appends, each part after Environment.NewLine.
    var error = new DownloadError(HttpStatusCode.NotFound, "Not Found",
      "rc=FileNotFound\r\ncc=Stop\nid=u1\nsessionId=s1\nresumeOn=10\nfileLength=20\nchecksum=abc\nmessage=a=b\nmessage=second");

    Assert.Equal(HttpStatusCode.NotFound, error.HttpCode);
    Assert.Equal("Not Found", error.HttpReasonPhrase);
    Assert.Equal("FileNotFound", error.ReturnCode);
    Assert.Equal(DownloadContinueCode.Stop, error.ContinueCode);
    Assert.Equal("u1", error.FileId);
    Assert.Equal("s1", error.SessionId);
    Assert.Equal(10, error.ResumeOn);
    Assert.Equal(20, error.FileLength);
    Assert.Equal("abc", error.Checksum);
    Assert.Equal(Environment.NewLine + "a=b" + Environment.NewLine + "second", error.Message);
    Assert.Equal("", error.Others);
  }

  [Fact]
  public void UnknownKeysAndLinesWithoutValueGoToOthers()
  {
    // An unknown key and a line with no = both go to Others. An unknown cc value leaves
    // ContinueCode Undefined, and a missing resumeOn gives -1.
    var error = new DownloadError(HttpStatusCode.OK, "OK", "rc=x\nfoo=bar\njust text\ncc=Later");

    Assert.Equal(Environment.NewLine + "foo=bar" + Environment.NewLine + "just text", error.Others);
    Assert.Equal(DownloadContinueCode.Undefined, error.ContinueCode);
    Assert.Equal(-1, error.ResumeOn);
  }

  [Fact]
  public void BadRepliesThrow()
  {
    Assert.Throws<FormatException>(() => new DownloadError(HttpStatusCode.OK, "OK", "resumeOn=ten"));
    // An empty reply throws too, not only a malformed number.
    Assert.Throws<ArgumentNullException>(() => new DownloadError(HttpStatusCode.OK, "OK", ""));
  }
}
