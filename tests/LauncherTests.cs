using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

// The jobs run the built launcher as a process under Xvfb against the stand-in download site; the
// rules call the launcher's own private methods in this process. The tests of this class run one
// after another, so they share one site and one shelf.
public class LauncherTests : IDisposable
{
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string LauncherExe = Path.Combine(Here, "TelviToLauncher.exe");
    private static readonly string GameExe = Path.Combine(Here, "TelviTo.exe");
    /// <summary>
    /// The port is picked once for the class, so the site, SiteUrl and the shelf name all share it.
    /// </summary>
    private static readonly int Port = FreePort();
    private static readonly string SiteUrl = "http://127.0.0.1:" + Port + "/client/manifest2.json";
    private static readonly string Shelf = Path.Combine(Path.GetTempPath(), "telvito-shelf-" + Port);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "telvito-" + Path.GetRandomFileName());
    private readonly string gameDir;

    static LauncherTests()
    {
        // The launcher reads its address once, so it is set before the Launcher type is touched.
        Environment.SetEnvironmentVariable("TELVITO_MANIFEST_URL", SiteUrl);
        // The listener runs on a background thread for the life of the test process.
        DownloadSite.Serve(Port, Shelf);
    }

    public LauncherTests()
    {
        // Run sets XDG_DATA_HOME to root/xdg, so the tests expect the launcher to install into
        // TelviTo/game below it.
        gameDir = Path.Combine(root, "xdg", "TelviTo", "game");
        // The shelf is wiped before each test so that an earlier test's manifest and .gz files
        // can't be served; the rule test creates the client folder itself.
        if (Directory.Exists(Shelf)) { Directory.Delete(Shelf, true); }
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        // A delete that fails is ignored, so cleanup never fails a test.
        try { Directory.Delete(root, true); } catch (Exception) { }
    }

    // ----- the jobs -----

    [Fact]
    public void FirstInstallFetchesEveryFileAndStartsTheGame()
    {
        Publish("1", null, "data/level1.txt=level one", "readme.txt=hello");

        Run(LauncherExe, SiteUrl);

        Assert.Equal("level one", Installed("data/level1.txt"));
        Assert.Equal("hello", Installed("readme.txt"));
        Assert.Equal(File.ReadAllBytes(GameExe), File.ReadAllBytes(Path.Combine(gameDir, "TelviTo.exe")));
        // The first line is the version and the rest follow the manifest's ordinal order: 'T'
        // (0x54) sorts before 'd' (0x64), so TelviTo.exe comes before data. The separators are
        // expected as backslashes, although the manifest uses '/'.
        Assert.Equal(new[] { "1", "TelviTo.exe", "data\\level1.txt", "readme.txt" },
                     File.ReadAllLines(Path.Combine(gameDir, "installed.txt")));
        // An empty string means the game was started with no arguments.
        Assert.Equal("", Started(gameDir));
    }

    [Fact]
    public void UpdateReplacesChangedFilesAndRemovesOnlyWhatTheLastVersionShipped()
    {
        Publish("1", null, "a.txt=one", "old.txt=old");
        Run(LauncherExe, SiteUrl);
        // save.txt is listed by no version, so the update must leave it alone.
        File.WriteAllText(Path.Combine(gameDir, "save.txt"), "the game's own");
        Started(gameDir);
        // started.txt is deleted so that the next Started call waits for the second start, not the
        // first.
        File.Delete(Path.Combine(gameDir, "started.txt"));

        // Version 2 changes a.txt, including its size, and no longer ships old.txt.
        Publish("2", null, "a.txt=two, longer");
        Run(LauncherExe, SiteUrl);

        Assert.Equal("two, longer", Installed("a.txt"));
        Assert.False(File.Exists(Path.Combine(gameDir, "old.txt")));
        Assert.Equal("the game's own", Installed("save.txt"));
        Assert.Equal(new[] { "2", "TelviTo.exe", "a.txt" }, File.ReadAllLines(Path.Combine(gameDir, "installed.txt")));
        Assert.Equal("", Started(gameDir));

        // A version that only drops a file fetches nothing, and still removes it.
        Publish("3", null);
        Run(LauncherExe, SiteUrl);

        Assert.False(File.Exists(Path.Combine(gameDir, "a.txt")));
        Assert.Equal(new[] { "3", "TelviTo.exe" }, File.ReadAllLines(Path.Combine(gameDir, "installed.txt")));
    }

    [Fact]
    public void OnlyRepairHashesAFileWhoseSizeIsRight()
    {
        // "good" and "bad!" are both four bytes, so a check by size alone sees no change: the
        // plain run keeps the damage and only --repair restores it.
        Publish("1", null, "a.txt=good");
        Run(LauncherExe, SiteUrl);
        File.WriteAllText(Path.Combine(gameDir, "a.txt"), "bad!");

        Run(LauncherExe, SiteUrl);
        Assert.Equal("bad!", Installed("a.txt"));

        Run(LauncherExe, SiteUrl, "--repair");
        Assert.Equal("good", Installed("a.txt"));
    }

    [Fact]
    public void OfflineStartRunsTheInstalledGame()
    {
        Directory.CreateDirectory(gameDir);
        File.Copy(GameExe, Path.Combine(gameDir, "TelviTo.exe"));

        // Nothing listens on this fresh port, so fetching the manifest fails, and the installed
        // game is still expected to start.
        Run(LauncherExe, "http://127.0.0.1:" + FreePort() + "/client/manifest2.json");

        Assert.Equal("", Started(gameDir));
    }

    [Fact]
    public void SelfUpdateReplacesTheLauncherAndStartsTheNewOne()
    {
        // The stand-in game serves as the new launcher: its started.txt shows how it was started.
        string app = Path.Combine(root, "app");
        string own = Path.Combine(app, "TelviToLauncher.exe");
        Directory.CreateDirectory(app);
        File.Copy(LauncherExe, own);
        Publish("1", GameExe, "a.txt=one");

        Run(own, SiteUrl, "--repair");

        // The new launcher is expected to be started in app with the old arguments plus --updated.
        Assert.Equal("--repair --updated", Started(app));
        Assert.Equal(File.ReadAllBytes(GameExe), File.ReadAllBytes(own));
        Assert.Equal(File.ReadAllBytes(LauncherExe), File.ReadAllBytes(own + ".old"));
        Assert.False(File.Exists(Path.Combine(gameDir, "installed.txt")));
    }

    // ----- the rules, through the launcher's own methods -----

    [Fact]
    public void ReadManifestRefusesUnsafeOrEmptyListsAndDropsOnlyABadLauncherHash()
    {
        // 64 hex characters is the form of a sha256 digest.
        string hash = new string('a', 64);
        Directory.CreateDirectory(Path.Combine(Shelf, "client"));

        WriteManifest(Item("../x", hash), null);
        Assert.Contains("should not have", Assert.Throws<Exception>(() => Call("ReadManifest", (string)null)).Message);
        WriteManifest(Item("x", "abc"), null);
        Assert.Contains("should not have", Assert.Throws<Exception>(() => Call("ReadManifest", (string)null)).Message);
        WriteManifest("", null);
        Assert.Equal("the update list is empty", Assert.Throws<Exception>(() => Call("ReadManifest", (string)null)).Message);

        // ReadManifest(null) reads from TELVITO_MANIFEST_URL, which the static constructor set to
        // SiteUrl.
        WriteManifest(Item("x", hash), hash);
        Call("ReadManifest", (string)null);
        Assert.NotNull(LauncherEntry());
        WriteManifest(Item("x", hash), "abc");
        // A bad launcher hash keeps the one file and only clears the static launcherEntry.
        Assert.Single((IList)Call("ReadManifest", (string)null));
        Assert.Null(LauncherEntry());
    }

    [Fact]
    public void FailedDownloadIsTriedThreeTimesAndLeavesTheGameAsItWas()
    {
        Publish("1", null, "a.txt=one");
        // This installs version 1 directly in this process, with no launcher run.
        Call("Update", gameDir, "1", Call("ReadManifest", (string)null));
        Publish("2", null, "a.txt=two");
        // A .gz that unpacks to another file than the one its name promises.
        File.Copy(ShelfFile(Path.Combine(gameDir, "a.txt")), ShelfFile(Path.Combine(root, "v2", "a.txt")), true);

        object files = Call("ReadManifest", (string)null);
        Stopwatch clock = Stopwatch.StartNew();
        // This version's a.txt .gz holds version 1's content, so every attempt's check fails.
        Exception failure = Assert.Throws<Exception>(() => Call("Update", gameDir, "2", files));

        Assert.Equal("Downloading a.txt failed: a.txt came damaged", failure.Message);
        Assert.True(clock.Elapsed.TotalSeconds >= 6, "three attempts wait 1, 2 and 3 s");
        Assert.Equal("one", Installed("a.txt"));
        Assert.Equal(new[] { "1", "TelviTo.exe", "a.txt" }, File.ReadAllLines(Path.Combine(gameDir, "installed.txt")));
    }

    // ----- helpers -----

    // Puts version's files (path=content, and always the stand-in game) on the shelf.
    private void Publish(string version, string launcher, params string[] files)
    {
        // Each version gets its own folder, and every version also ships TelviTo.exe, which is why
        // installed.txt always lists it.
        string folder = Path.Combine(root, "v" + version);
        Directory.CreateDirectory(folder);
        File.Copy(GameExe, Path.Combine(folder, "TelviTo.exe"));
        foreach (string file in files)
        {
            // The split stops at the first '=', so content may itself hold '='.
            string[] parts = file.Split(new[] { '=' }, 2);
            string path = Path.Combine(folder, parts[0]);
            // Nested paths such as data/level1.txt need their folder made first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, parts[1]);
        }
        DownloadSite.Publish(Shelf, folder, version, launcher);
    }

    // Runs the launcher as a user would, with its data folder under root, and waits for it to close.
    private void Run(string exe, string url, params string[] args)
    {
        // The arguments are joined with plain spaces, so none of them can contain a space.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
        info.UseShellExecute = false;
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "xdg");
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["TELVITO_MANIFEST_URL"] = url;
        using (Process launcher = Process.Start(info))
        {
            // After 60 s the launcher is killed so that a hung run fails instead of blocking the
            // suite.
            if (!launcher.WaitForExit(60000))
            {
                launcher.Kill();
                Assert.Fail("the launcher did not close by itself");
            }
        }
    }

    // The arguments the stand-in game was started with in folder.
    private static string Started(string folder)
    {
        string path = Path.Combine(folder, "started.txt");
        // The game may write its file after the launcher exits, so this polls up to 100 times at
        // 100 ms, about 10 s in all.
        for (int wait = 0; wait < 100 && !File.Exists(path); wait++) { Thread.Sleep(100); }
        Assert.True(File.Exists(path), "the game was not started in " + folder);
        // The short extra wait gives the game time to finish the line it appends.
        Thread.Sleep(100);
        return File.ReadAllText(path).Trim();
    }

    private string Installed(string path)
    {
        return File.ReadAllText(Path.Combine(gameDir, path));
    }

    private static string ShelfFile(string gameFile)
    {
        // The name comes from the launcher's own Hash of an installed file, so for gameDir/a.txt
        // it finds the .gz that DownloadSite stored for that content.
        return Path.Combine(Shelf, "client", "gz", Call("Hash", gameFile) + ".gz");
    }

    private static string Item(string path, string sha256)
    {
        // The size is always 1, since the rules only look at the path and the hash.
        return "{\"path\": \"" + path + "\", \"sha256\": \"" + sha256 + "\", \"size\": 1}";
    }

    private static void WriteManifest(string files, string launcherSha256)
    {
        string launcher = launcherSha256 == null ? "" : ", \"launcher\": {\"sha256\": \"" + launcherSha256 + "\", \"size\": 1}";
        // The files text goes into the array unchanged, and the version is always "1".
        File.WriteAllText(Path.Combine(Shelf, "client", "manifest2.json"), "{\"version\": \"1\", \"files\": [" + files + "]" + launcher + "}");
    }

    private static Type Launcher()
    {
        // The true argument makes a missing type or assembly throw here instead of returning null.
        return Type.GetType("Launcher, TelviToLauncher", true);
    }

    private static object LauncherEntry()
    {
        return Launcher().GetField("launcherEntry", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    // Calls one of the launcher's private static methods, throwing what it throws.
    private static object Call(string method, params object[] args)
    {
        try
        {
            return Launcher().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException exc)
        {
            // This rethrows the launcher's own exception with its original stack, so
            // Assert.Throws<Exception> sees that exact type and message.
            ExceptionDispatchInfo.Capture(exc.InnerException).Throw();
            // This line is never reached; it only satisfies C#'s rule that the catch must end in a
            // return or a throw.
            throw;
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released at once.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
