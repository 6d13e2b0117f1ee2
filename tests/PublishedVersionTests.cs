/*
 * Tests PublishedVersion against two CSV tables that VersionServer.exe serves, reached through
 * http_proxy. Fetch writes the tables into a temp folder and starts the server on the shared port.
 * It waits for the server's first output line, requests the data and blocks until the callback
 * fires, then kills the server. Tests then query statuses, info records, the sorted version list
 * and suggested actions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEditor.PSM;
using Xunit;

public class PublishedVersionTests
{
    // Mono reads http_proxy once, at the first web request, so every test uses this port.
    static readonly int Port = FreePort();

    /// <summary>
    /// A static constructor runs before the class is first used, so http_proxy is set before any
    /// test's first web request.
    /// </summary>
    static PublishedVersionTests()
    {
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Port);
    }

    static int FreePort()
    {
        // Port 0 lets the system choose a free port. Stopping the listener frees it for the server
        // process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Serves the two tables from the stand-in server (none when published is null) and waits for
    // the callback.
    static PublishedVersion Fetch(string published, string master)
    {
        Process server = null;
        if (published != null)
        {
            var www = Path.Combine(Path.GetTempPath(), "psm-www-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(www, "psm", "publishing_utility"));
            File.WriteAllText(Path.Combine(www, "psm", "published.csv"), published);
            File.WriteAllText(Path.Combine(www, "psm", "publishing_utility", "master.csv"), master);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VersionServer.exe");
            server = Process.Start(new ProcessStartInfo(exe, www + " " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints its "serving" line only after Start, so reading that line waits
            // until it listens.
            server.StandardOutput.ReadLine();
        }
        try
        {
            var done = new ManualResetEvent(false);
            var versions = new PublishedVersion();
            versions.RequestPublishedInfo(state => done.Set());
            // The callback is awaited for at most 30 seconds; if it never comes, the test fails
            // here.
            Assert.True(done.WaitOne(30000));
            return versions;
        }
        finally
        {
            if (server != null)
                server.Kill();
        }
    }

    /// <summary>
    /// 1.9.0f1 is listed twice and there is a blank line. GetPublishedVersions still yields three
    /// versions, and GetInfo returns the first 1.9.0f1 row.
    /// </summary>
    static readonly string Published = "1.10.0f1,1.02,http://files.example/psm/1.10.0f1\n1.9.0f1,1.01,http://files.example/psm/1.9.0f1\n" +
        "1.9.0f1,9.99,http://files.example/psm/other\n\n1.8.0f1,1.00\n";

    [Fact]
    public void TheTablesGiveDeveloperAndSubmissionVersions()
    {
        // master.csv maps runtime 1.01 to app version 02.00, with a CRLF ending.
        var versions = Fetch(Published, "1.01,02.00\r\n");

        // 1.9.0f1's runtime 1.01 is listed in master.csv and gives Submission. 1.10.0f1's runtime
        // 1.02 is not listed and gives Developer.
        Assert.Equal(Availability.Developer, versions.GetStatus("1.10.0f1"));
        Assert.Equal(Availability.Submission, versions.GetStatus("1.9.0f1"));
        Assert.Equal(Availability.Invalid, versions.GetStatus("1.7.0f1"));
        var info = versions.GetInfo("1.9.0f1");
        Assert.Equal(new[] { "1.9.0f1", "1.01", "02.00", "http://files.example/psm/1.9.0f1" }, new[] { info.version, info.runtime, info.appver, info.url });
        // The order is numeric per part: 1.8, 1.9, 1.10, whereas plain text order would put 1.10
        // first.
        Assert.Equal(new[] { "1.8.0f1", "1.9.0f1", "1.10.0f1" }, versions.GetPublishedVersions().Select(v => v.version));
    }

    [Fact]
    public void TheSuggestedActionFollowsThePublishedVersions()
    {
        var versions = Fetch(Published, "");
        string previous, next;

        Assert.Equal(UnityEditor.PSM.Action.NoAction, versions.GetSuggestedAction("1.10.0f1", out previous, out next));
        Assert.Equal(UnityEditor.PSM.Action.CanUpdate, versions.GetSuggestedAction("1.8.0f1", out previous, out next));
        Assert.Equal(new[] { "", "1.10.0f1" }, new[] { previous, next });
        Assert.Equal(UnityEditor.PSM.Action.CanUpdate, versions.GetSuggestedAction("1.9.0f1", out previous, out next));
        Assert.Equal(new[] { "1.8.0f1", "1.10.0f1" }, new[] { previous, next });
        // 1.9.5f1 lies between 1.9.0f1 and 1.10.0f1. 1.2.0f1 is below all, and 2.0.0b1 is above
        // all. A missing neighbour comes back as "".
        Assert.Equal(UnityEditor.PSM.Action.MustUpdateOrDowngrade, versions.GetSuggestedAction("1.9.5f1", out previous, out next));
        Assert.Equal(new[] { "1.9.0f1", "1.10.0f1" }, new[] { previous, next });
        Assert.Equal(UnityEditor.PSM.Action.MustUpdate, versions.GetSuggestedAction("1.2.0f1", out previous, out next));
        Assert.Equal(new[] { "", "1.8.0f1" }, new[] { previous, next });
        Assert.Equal(UnityEditor.PSM.Action.MustDowngrade, versions.GetSuggestedAction("2.0.0b1", out previous, out next));
        Assert.Equal(new[] { "1.10.0f1", "" }, new[] { previous, next });
    }

    [Fact]
    public void WithTheServerDownTheCallbackStillComes()
    {
        // With no server listening, the request fails, yet the callback still fires. The status is
        // then Unknown rather than Invalid.
        var versions = Fetch(null, null);

        Assert.Equal(Availability.Unknown, versions.GetStatus("1.9.0f1"));
        Assert.Empty(versions.GetPublishedVersions());
    }
}
