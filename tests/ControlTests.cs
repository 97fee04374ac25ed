using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Interop;
using ConfigBackupRestore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The control as the plug-in loads it, against the camera stand-in on a free loopback port.
public class ControlTests
{
    const string SendError = "message: We can not send request to the device.";

    /// <summary>
    /// Binding port 0 lets the system choose an unused port. The listener is then stopped so that
    /// the Camera process, or nobody in the no-camera tests, can take that port.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    sealed class Camera : IDisposable
    {
        public readonly string File = Path.GetTempFileName();
        public readonly string Address;
        public readonly List<string> Requests = new List<string>();
        readonly Process process;

        public Camera(byte[] configuration)
        {
            System.IO.File.WriteAllBytes(File, configuration);
            var port = FreePort();
            Address = "http://127.0.0.1:" + port + "/";
            process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Camera.dll"), port.ToString(), File])
            {
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (_, e) => { lock (Requests) Requests.Add(e.Data); };
            process.BeginOutputReadLine();
            // This waits until the camera accepts a connection, trying every 100 ms. When tries
            // reaches 100 the filter is false, so after 101 failed attempts (about ten seconds)
            // the SocketException escapes the constructor.
            for (var tries = 0; ; tries++)
            {
                try { using var client = new TcpClient("127.0.0.1", port); return; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose() => process.Kill();
    }

    // Loads App into a page at the address, and picks FILE in the dialog that a click of CAPTION opens.
    static void Click(string address, string caption, string file)
    {
        SilverlightHost.Load<App>(address, new Dictionary<string, string>());
        // Input must be replaced before the click, because the dialog that the click opens reads
        // its path from the next input line. An empty file would read as a cancel.
        Console.SetIn(new StringReader(file + "\n"));
        Assert.True(SilverlightHost.Click(caption));
    }

    static string Next(int seconds = 10)
    {
        // This waits up to seconds × 1000 ms for the next line said to the page, so the default is
        // ten seconds. Each call consumes one line, so the order of calls follows the order of the
        // lines.
        Assert.True(SilverlightHost.Said.TryTake(out var line, seconds * 1000), "nothing reached the page");
        return line;
    }

    static string TempFile(byte[] content)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, content);
        return path;
    }

    [Theory]
    [InlineData("ko-KR", "ko-KR")]
    [InlineData(null, "en-US")]
    [InlineData("!!", "en-US")]
    public void StartShowsButtonsInTheCulture(string culture, string expected)
    {
        var initParams = new Dictionary<string, string>();
        if (culture != null) initParams["culture"] = culture;
        // Port 1 is enough here because only startup is checked and no request is made. The
        // culture is read inside Run because it is expected to be set on the UI thread. The value
        // "!!" is not a valid culture name, and the test expects it to fall back to en-US, the
        // same as when no culture is given.
        SilverlightHost.Load<App>("http://127.0.0.1:1/", initParams);
        Assert.Equal("[BACKUP] [RESTORE]", SilverlightHost.Shown());
        Assert.Equal((expected, expected), SilverlightHost.Run(() => (CultureInfo.CurrentCulture.Name, CultureInfo.CurrentUICulture.Name)));
    }

    [Fact]
    public void BackupWritesTheCameraConfiguration()
    {
        var configuration = Enumerable.Range(0, 30000).Select(i => (byte)(i % 251 + 1)).ToArray();
        using var camera = new Camera(configuration);
        var file = Path.GetTempFileName();
        Click(camera.Address, "BACKUP", file);
        Assert.Equal("page: SetBackup()", Next());
        Assert.Equal("page: OnClickBackup()", Next());
        Assert.Equal(configuration, File.ReadAllBytes(file));
        Assert.Equal("Completed !!", SilverlightHost.Shown());
    }

    [Fact]
    public void BackupReportsAnEmptyConfigurationOrNoCamera()
    {
        using (var camera = new Camera([]))
        {
            Click(camera.Address, "BACKUP", Path.GetTempFileName());
            Assert.Equal(["page: SetBackup()", "message: We can not save backup file.", "page: OnClickBackup()"], [Next(), Next(), Next()]);
        }
        // Nothing listens on this fresh port, so the request itself fails and the send error is
        // expected instead.
        Click("http://127.0.0.1:" + FreePort() + "/", "BACKUP", Path.GetTempFileName());
        Assert.Equal(["page: SetBackup()", SendError, "page: OnClickBackup()"], [Next(), Next(), Next()]);
    }

    [Fact]
    public void RestoreReplacesTheCameraConfiguration()
    {
        using var camera = new Camera([1, 2, 3]);
        var file = TempFile([0, 42, 255, 7]);
        Click(camera.Address, "RESTORE", file);
        Assert.Equal("Please wait for restarting device...  \n", SilverlightHost.Shown());
        Assert.Equal("page: OnClickRestore()", Next());
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(camera.File));
    }

    [Fact]
    public void RestoreRefusesALargeFileAndCancelShowsTheButtons()
    {
        using var camera = new Camera([1, 2, 3]);
        // The test expects a 37501-byte file to be refused before sending. The last check confirms
        // that no POST reached the camera.
        Click(camera.Address, "RESTORE", TempFile(new byte[37501]));
        Assert.Equal("message: Please check [ConfigurationBackup.bin] File.", Next());
        SilverlightHost.Call("ConfigurationControl", "Cancel");
        Assert.Equal("[BACKUP] [RESTORE]", SilverlightHost.Shown());
        lock (camera.Requests) Assert.DoesNotContain(camera.Requests, r => r.StartsWith("POST"));
    }

    [Fact]
    public void RestoreRefusedEndsInFailureWithAuthBack()
    {
        using var camera = new Camera([1, 2, 3]);
        Click(camera.Address, "RESTORE", TempFile([]));
        var said = new List<string>();
        while (said.LastOrDefault() != "page: OnRestoreFailure()") said.Add(Next(20));
        Assert.Equal([SendError, "page: OnClickBackup()"], said.Take(2));
        Assert.Equal(SendError, said[^2]);
        // The control is expected to have switched onvif auth off during the restore. The later
        // GET, sent with no query, changes nothing and only reads the settings, showing auth back
        // at 1.
        lock (camera.Requests) Assert.Contains("GET /cgi-bin/onvifconf?auth=0", camera.Requests);
        var onvif = new HttpClient().GetStringAsync(camera.Address + "cgi-bin/onvifconf").Result;
        Assert.Contains("auth: 1\n", onvif);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(camera.File));
    }

    [Fact]
    public void RestoreWithNoCameraEndsInFailure()
    {
        Click("http://127.0.0.1:" + FreePort() + "/", "RESTORE", TempFile([5]));
        var said = new List<string>();
        while (said.LastOrDefault() != "page: OnRestoreFailure()") said.Add(Next(20));
        // Only the last two lines are checked, since earlier ones depend on how the failed
        // requests unfold.
        Assert.Equal([SendError, "page: OnRestoreFailure()"], said.TakeLast(2));
    }

    [Fact]
    public void AnUnhandledErrorIsReportedToThePage()
    {
        using var camera = new Camera([1, 2, 3]);
        // The file is placed in a directory named by a new GUID that does not exist, so opening
        // the save file fails inside the control. Lines are skipped until the eval that reports
        // the error to the page.
        Click(camera.Address, "BACKUP", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "out.bin"));
        string line;
        do line = Next(); while (!line.StartsWith("page: eval"));
        Assert.StartsWith("page: eval throw new Error(\"Unhandled Error in Silverlight 2 Application ", line);
    }
}
