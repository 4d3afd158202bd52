/*
 * Runs the launcher end to end against a local HTTP server. Each test copies the server folder
 * into a temporary root and points Application.dataPath at root/Data. It serves root on a free
 * loopback port and sends every web request there through UNITY_WEB_HOST. It then creates the
 * launcher's objects and runs frames until the updater settles. Statics such as Application,
 * PopupsManager, GameObject.all and the environment variable are shared, hence the assembly
 * attribute that runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using State = KolossusVersionManager.State;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test serves its own copy of stubs/server on 127.0.0.1 and starts the launcher as the example does.
/// </summary>
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, listener and
    /// server files.
    /// </summary>
    string root = Directory.CreateTempSubdirectory().FullName;
    string setupURL = "https://api.launcher.example/setup/KolossusSetup.exe";
    HttpListener listener = new HttpListener();
    KolossusVersionManager updater;

    public UpdaterTests()
    {
        // GameObject.all keeps objects from earlier tests. Deactivating them removes them from
        // FindObjectsOfType, so RunFrame no longer drives them.
        foreach (MonoBehaviour behaviour in MonoBehaviour.FindObjectsOfType<MonoBehaviour>())
            behaviour.gameObject.SetActive(false);
        string server = Path.Combine(AppContext.BaseDirectory, "server");
        foreach (string file in Directory.GetFiles(server, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(root, Path.GetRelativePath(server, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // Data lies under root, so the downloaded setup lands beside it in root/app, and
        // PlayerPrefs.json is written inside it.
        Application.dataPath = Path.Combine(root, "Data");
        Application.version = "1.0.0";
        KolossusVersionManager.basicMode = -1;
        // Binding to port 0 lets the system pick a free port, which is released again for
        // HttpListener to take.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("UNITY_WEB_HOST", host);
        listener.Prefixes.Add(host + "/");
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            try
            {
                // The request path maps onto the copied files; a file that is not there answers
                // 404.
                string file = root + context.Request.Url.AbsolutePath;
                if (!File.Exists(file))
                    context.Response.StatusCode = 404;
                else
                {
                    byte[] body = File.ReadAllBytes(file);
                    // The length is sent for HEAD too, so a size check gets the setup size without
                    // the body.
                    context.Response.ContentLength64 = body.Length;
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        // Setup bodies come 300 ms late, which keeps a download in Downloading
                        // across several frames so it can be cancelled midway.
                        if (file.EndsWith(".exe")) await Task.Delay(300);
                        context.Response.OutputStream.Write(body);
                    }
                }
                context.Response.Close();
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    void RunUntil(Func<bool> done)
    {
        // At most 1000 frames of about 10 ms each; it returns without failing, and the assertions
        // that follow catch a state that never came.
        for (int i = 0; i < 1000 && !done(); i++)
        {
            MonoBehaviour.RunFrame();
            Thread.Sleep(10);
        }
    }

    void Settle()
    {
        // Settled means a dialog is open or the updater is neither connecting nor downloading.
        RunUntil(() => PopupsManager.Dialog.gameObject.activeSelf || (updater.state != State.Connecting && updater.state != State.Downloading));
    }

    void Launch()
    {
        // The same order as the example: popups first, then the updater.
        new GameObject("Popups").AddComponent<PopupsManager>();
        updater = new GameObject("KolossusVersionManager").AddComponent<KolossusVersionManager>();
        Settle();
    }

    #region Update check
    [Fact]
    public void CheckThroughMainServerEndsObsolete()
    {
        Launch();
        Assert.Equal(State.Obsolete, updater.state);
        Assert.Equal("1.1.0.0", updater.onlineVersion.fullNumber);
        Assert.Equal("1.0.0.0", updater.earliestSupportedVersion.fullNumber);
        Assert.Equal(setupURL, updater.updateURL);
        Assert.Equal(new FileInfo(root + "/setup/KolossusSetup.exe").Length, updater.downloadSize);
        Assert.True(PopupsManager.SelfUpdater.gameObject.activeSelf);
    }

    [Theory]
    [InlineData("uc", "1")]
    [InlineData("public/kolossus", null)]
    public void CheckTurnsToTheSheet(string file, string content)
    {
        if (content == null) File.Delete(Path.Combine(root, file));
        else File.WriteAllText(Path.Combine(root, file), content);
        Launch();
        Assert.Equal(State.Obsolete, updater.state);
        Assert.Equal("1.2.0.0", updater.onlineVersion.fullNumber);
        Assert.Equal(setupURL, updater.updateURL);
    }

    [Fact]
    public void NoAnswerGivesNoConnexion()
    {
        // Nothing answers on the port, so the request fails without a response code.
        listener.Stop();
        Launch();
        Assert.Equal(State.NoConnexion, updater.state);
    }

    [Fact]
    public void ModeFileMissingGivesError()
    {
        File.Delete(Path.Combine(root, "uc"));
        Launch();
        Assert.Equal(State.Error, updater.state);
        // The 404 for uc is expected to surface as this error code.
        Assert.Equal("HTTP 404/NotFound", updater.errorCode);
    }

    [Theory]
    [InlineData("1.0.1", "https://api.launcher.example/setup/KolossusSetup.exe")]
    [InlineData("1.0.2", "")]
    public void ListedVersionIsUnsupported(string version, string url)
    {
        Application.version = version;
        // Created before Launch, so the test can check that it ends disabled along with the
        // launcher.
        UpdaterManager manager = new GameObject("UpdaterManager").AddComponent<UpdaterManager>();
        Launch();
        Assert.Equal(State.Unsupported, updater.state);
        Assert.True(KolossusVersionManager.launcherDisabled);
        Assert.False(manager.enabled);
        // 1.0.1 is expected to keep the setup URL, and 1.0.2 to get an empty one.
        Assert.Equal(url, updater.updateURL);
    }

    [Fact]
    public void VersionsCompareByValuePartByPart()
    {
        Version version = Version.CreateFromFullNumber("1.2");
        Assert.Equal("1.2.0.0", version.fullNumber);
        Assert.True(version == new Version(1, 2, 0, 0));
        Assert.True(version != new Version(1, 2, 0, 1));
        Assert.Contains(new Version(1, 2), new List<Version> { version });
        // 10 is above 9 in the second part, so the later parts never count.
        Assert.True(Version.CreateFromFullNumber("1.10") >= Version.CreateFromFullNumber("1.9.9.9"));
        Assert.True(new Version(0) <= new Version(0, 0, 0, 1));
        Assert.False(new Version(2) <= new Version(1, 9));
    }

    [Fact]
    public void CsvReadsQuotedCellsAndGivesDefaults()
    {
        // The quoted cell "a,""b""" reads as a,"b". Carriage returns are dropped, and the comma
        // before the last line break leaves an empty cell.
        CSVReader reader = CSVReader.New("key,Kolossus\r\nURL.win,\"a,\"\"b\"\"\"\nencrypted.win,\r\n");
        Assert.Equal(new[] { "key", "Kolossus" }, reader.GetColumns());
        Assert.Equal("a,\"b\"", reader.SafeParse("URL.win", "Kolossus", "", false));
        // The cell is empty and defaultIfEmpty is true, so the default comes back; the next line,
        // without it, gets the empty cell.
        Assert.Equal("False", reader.SafeParse("encrypted.win", "Kolossus", "False", true));
        Assert.Equal("", reader.SafeParse("encrypted.win", "Kolossus", "1.0.0.0", false));
        // A row or column that is not there gives the default.
        Assert.Equal("d", reader.SafeParse("unsupVer.win", "Kolossus", "d", false));
        Assert.Equal("d", reader.SafeParse("URL.win", "Other", "d", false));
    }
    #endregion

    #region Download, dialogs and install
    [Fact]
    public void StartDownloadSavesTheSetupAndTheNextStartDeletesIt()
    {
        Launch();
        updater.StartDownload();
        Settle();
        Assert.Equal(State.Downloaded, updater.state);
        string setup = Path.Combine(root, "app", "KolossusSetup.exe");
        Assert.Equal(File.ReadAllBytes(root + "/setup/KolossusSetup.exe"), File.ReadAllBytes(setup));
        Assert.Equal(setup, PlayerPrefs.GetString("SetupDelete"));
        // Deactivated so the old updater gets no frames during the second launch.
        updater.gameObject.SetActive(false);
        // PlayerPrefs lives in a file, so the second launch is expected to read SetupDelete,
        // delete the setup and drop the key.
        Launch();
        Assert.False(File.Exists(setup));
        Assert.False(PlayerPrefs.HasKey("SetupDelete"));
    }

    [Fact]
    public void CancelDownloadAbortsOnYesAndChecksAgain()
    {
        Launch();
        updater.StartDownload();
        // One frame starts the download, which the delayed body keeps in progress.
        MonoBehaviour.RunFrame();
        updater.CancelDownload();
        // Button 1 is "no": it only closes the dialog, and the download goes on.
        PopupsManager.Dialog.buttons[1].action();
        Assert.False(PopupsManager.Dialog.gameObject.activeSelf);
        Assert.Equal(State.Downloading, updater.state);
        updater.CancelDownload();
        // Button 0 is "yes": it aborts the request, and the updater is expected to check again and
        // end Obsolete.
        PopupsManager.Dialog.buttons[0].action();
        Settle();
        Assert.Equal("Request aborted", updater.downloadUWR.error);
        Assert.Equal(State.Obsolete, updater.state);
    }

    [Fact]
    public void InstallStartsTheSetupAndQuits()
    {
        bool quit = false;
        Application.quitting += () => quit = true;
        Launch();
        updater.StartDownload();
        Settle();
        // Makes the downloaded setup runnable on Unix. The test then waits for the started process
        // to write its arguments next to it.
        File.SetUnixFileMode(updater.fullPath, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        updater.Install();
        Assert.True(quit);
        string args = updater.fullPath + ".args";
        RunUntil(() => File.Exists(args) && File.ReadAllText(args) != "");
        Assert.Equal("/SP- /SILENT /NORESTART /LANG=en\n", File.ReadAllText(args));
    }

    [Fact]
    public void ClFrUpdateURLOpensTheDownloadPage()
    {
        string data = Path.Combine(root, "public/kolossus");
        // Replacing the setup URL with "cl.fr" is expected to make StartDownload open a web page
        // instead of downloading.
        File.WriteAllText(data, File.ReadAllText(data).Replace(setupURL, "cl.fr"));
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // The stub's OpenURL only prints, so the console is captured to see the URL, and it is
        // restored before the assertions.
        Console.SetOut(output);
        Launch();
        updater.StartDownload();
        Settle();
        Console.SetOut(console);
        Assert.Contains("OpenURL: http://en.fansite.example/", output.ToString());
        Assert.Equal(State.Obsolete, updater.state);
        Assert.False(Directory.Exists(Path.Combine(root, "app")));
    }

    [Fact]
    public void SafePopupClosesTheLanguagesAndShowsTheMessage()
    {
        Launch();
        // Opened first, so the test can check that SafePopup closes the language picker before it
        // shows the message.
        PopupsManager.Languages.gameObject.SetActive(true);
        updater.SafePopup("downloadIncomplete");
        Assert.False(PopupsManager.Languages.gameObject.activeSelf);
        Assert.True(PopupsManager.Dialog.gameObject.activeSelf);
        Assert.Equal("The download is incomplete, please try again.", PopupsManager.Dialog.text);
    }
    #endregion
}
