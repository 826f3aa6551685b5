/*
 * Tests the download_cmd program and the HsDownloadDll wrappers against a local HTTP server that
 * each test instance starts. The constructor finds a free loopback port, starts an HttpListener
 * there and leaves Serve answering requests in the background until Dispose closes the listener.
 * Run invokes the program's entry point with command-line arguments and returns its captured
 * console text. Most tests assert on that text and on the file written; the last calls the native
 * functions directly in init, open, close, status, cleanup order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using HsDownloadDllCs;
using Xunit;

// Each test starts its own HTTP server on 127.0.0.1 that asks for Basic credentials user:pass.
public class DownloadTests : IDisposable
{
    /// <summary>
    /// 7 bytes of "served " plus 200000 'x' bytes, giving 200007 bytes to compare against the
    /// downloaded file.
    /// </summary>
    static readonly byte[] Served = Encoding.ASCII.GetBytes("served " + new string('x', 200000));
    readonly HttpListener listener = new HttpListener();
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly string url;

    public DownloadTests()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        // Only this exact header gets the body, so the "wrong" password in WrongPasswordFails gets
        // a 401.
        string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass"));
        while (true)
        {
            var context = await listener.GetContextAsync();
            if (context.Request.Headers["Authorization"] == expected)
                context.Response.OutputStream.Write(Served);
            else
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
            }
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    // Starts the program's own Main as a user would and returns what it printed.
    static string Run(params string[] args)
    {
        var output = new StringWriter();
        // Swaps the process-wide console writer, so anything Main prints lands in output.
        Console.SetOut(output);
        // Main takes string[], so args is wrapped as the single element of the parameter array.
        Assembly.Load("download_cmd").EntryPoint!.Invoke(null, new object[] { args });
        return output.ToString();
    }

    [Fact]
    public void RightCredentialsDownloadTheServedBytes()
    {
        string path = Path.Combine(dir, "file.bin");
        string output = Run(url + "file.bin", path, "user", "pass");
        Assert.EndsWith("Download completed successfully\n", output);
        Assert.Equal(Served, File.ReadAllBytes(path));
    }

    [Fact]
    public void WrongArgumentCountPrintsUsage()
    {
        string output = Run(url, Path.Combine(dir, "file.bin"), "user");
        Assert.Contains("download_cmd.exe <url> <local file path> <username> <password>", output);
        // Usage must appear before the DLL is initialized.
        Assert.DoesNotContain("HsDownloadDllInitCs OK", output);
    }

    [Fact]
    public void WrongPasswordFails()
    {
        string output = Run(url + "file.bin", Path.Combine(dir, "file.bin"), "user", "wrong");
        Assert.Matches(@"\nDownload failed, rc=-\d+\n$", output);
        Assert.DoesNotContain("Download completed successfully", output);
    }

    [Fact]
    public void LocalPathInMissingFolderFailsToOpen()
    {
        string output = Run(url + "file.bin", Path.Combine(dir, "missing", "file.bin"), "user", "pass");
        Assert.Matches(@"HsDownloadDllOpenCs failed RC -\d+\n$", output);
    }

    [Fact]
    public void ClosedSessionNoLongerReports()
    {
        Assert.Equal(0, HsDownload.HsDownloadDllInitCs(0));
        int session_id = HsDownload.HsDownloadDllOpenCs(new StringBuilder(url + "file.bin"),
            new StringBuilder(Path.Combine(dir, "file.bin")), 1, new StringBuilder("user"), new StringBuilder("pass"));
        Assert.True(session_id >= 0);
        Assert.Equal(0, HsDownload.HsDownloadDllCloseCs(session_id));
        // The session was closed just before, so status should report an error code below -1.
        int rc = HsDownload.HsDownloadDllStatusCs(session_id, new StringBuilder(256));
        // Cleanup runs before the last assert, so a failing rc check still leaves the DLL cleaned
        // up.
        HsDownload.HsDownloadDllCleanupCs(0);
        Assert.True(rc < -1);
    }
}
