using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Launcher
{
    private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("TELVITO_MANIFEST_URL") ?? "https://downloads.example/client/manifest2.json";
    private const string GameExe = "TelviTo.exe";
    private const string InstalledList = "installed.txt";
    private const int Attempts = 3;

    private static Form window;
    private static Label status;
    private static ProgressBar bar;
    private static volatile bool closed;

    private static bool repair;
    private static bool updated;  // started by a launcher that has just replaced itself
    private static string[] arguments;
    private static Entry launcherEntry;  // the launcher's own file, if the manifest lists one

    private class Entry
    {
        public string Path;
        public string Sha256;
        public long Size;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        arguments = args;
        repair = Array.IndexOf(args, "--repair") >= 0;
        updated = Array.IndexOf(args, "--updated") >= 0;
        // This turns on TLS 1.2, which .NET Framework 4.5 does not use by default. A failure is
        // ignored.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        catch (Exception) { }

        Application.EnableVisualStyles();
        window = new Form();
        window.Text = "TelviTo";
        window.ClientSize = new Size(420, 96);
        window.FormBorderStyle = FormBorderStyle.FixedDialog;
        window.MaximizeBox = false;
        window.MinimizeBox = true;
        window.StartPosition = FormStartPosition.CenterScreen;
        try { window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (Exception) { /* icon optional */ }

        status = new Label();
        status.SetBounds(16, 14, 388, 24);
        status.Text = "Starting...";

        bar = new ProgressBar();
        bar.SetBounds(16, 46, 388, 22);
        bar.Maximum = 1000;

        window.Controls.Add(status);
        window.Controls.Add(bar);
        window.FormClosed += delegate { closed = true; };
        // The worker starts only once the window is shown, so its handle exists before Say and
        // Finish call BeginInvoke.
        window.Shown += delegate
        {
            Thread worker = new Thread(Work);
            // As a background thread it does not keep the process alive after the window closes.
            worker.IsBackground = true;
            worker.Start();
        };

        Application.Run(window);
    }

    // Safe to call from the worker thread at any time.
    private static void Say(string text, double progress)
    {
        if (closed) { return; }
        try
        {
            // BeginInvoke does not wait for the UI thread, so the worker never blocks on it.
            window.BeginInvoke((MethodInvoker)delegate
            {
                status.Text = text;
                if (progress >= 0)
                {
                    // Progress runs from 0 to 1 and is clamped to the bar's 0–1000, so 0.4567
                    // gives 456. A negative value leaves the bar unchanged.
                    bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(progress * bar.Maximum)));
                }
            });
        }
        catch (Exception) { /* window gone */ }
    }

    private static void Finish(string message)
    {
        if (closed) { return; }
        window.BeginInvoke((MethodInvoker)delegate
        {
            if (message != null)
            {
                MessageBox.Show(window, message, "TelviTo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            window.Close();
        });
    }

    // ----- the actual work, off the UI thread -----

    private static void Work()
    {
        string gameDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "TelviTo", "game");
        string gameExe = Path.Combine(gameDir, GameExe);
        string problem = null;
        try
        {
            Directory.CreateDirectory(gameDir);

            Say("Checking for updates...", 0);
            string version;
            List<Entry> files;
            try
            {
                files = ReadManifest(out version);
            }
            catch (Exception networkTrouble)
            {
                // The site is unreachable - still let a game they already have run.
                if (File.Exists(gameExe))
                {
                    Say("Could not check for updates (" + networkTrouble.Message + "). Starting the game you have...", 1);
                    // The pause leaves time to read the message before the window closes.
                    Thread.Sleep(1500);
                    Start(gameDir, gameExe);
                    return;
                }
                throw new Exception("Could not reach the download site: " + networkTrouble.Message);
            }

            // A newer launcher first, once - then it will finish the game update itself.
            if (!updated && launcherEntry != null && SelfUpdate(launcherEntry))
            {
                Finish(null);  // the new launcher has been started; close this one
                return;
            }

            Update(gameDir, version, files);
            if (closed) { return; }
            Start(gameDir, gameExe);
        }
        catch (Exception exc)
        {
            problem = "The game could not be updated.\n\n" + exc.Message;
        }
        // The success paths have already called Finish, so only a failure calls it here.
        if (problem != null) { Finish(problem); }
    }

    private static void Start(string gameDir, string gameExe)
    {
        if (!File.Exists(gameExe))
        {
            throw new Exception("TelviTo.exe is missing from " + gameDir + ".");
        }
        Say("Starting TelviTo...", 1);
        ProcessStartInfo info = new ProcessStartInfo(gameExe);
        info.WorkingDirectory = gameDir;
        info.UseShellExecute = false;
        Process.Start(info);
        Finish(null);
    }

    private static List<Entry> ReadManifest(out string version)
    {
        string raw = Download(ManifestUrl, 30000);
        JavaScriptSerializer json = new JavaScriptSerializer();
        Dictionary<string, object> doc = json.Deserialize<Dictionary<string, object>>(raw);
        version = Convert.ToString(doc["version"]);

        List<Entry> files = new List<Entry>();
        foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)doc["files"])
        {
            Entry entry = new Entry();
            // Forward slashes become backslashes so entries compare equal to the lines stored in
            // the installed list.
            entry.Path = Convert.ToString(item["path"]).Replace('/', '\\');
            entry.Sha256 = Convert.ToString(item["sha256"]).ToLowerInvariant();
            entry.Size = Convert.ToInt64(item["size"]);
            // Entry paths are joined under the game folder and the hash names the shelf file, so
            // an empty, rooted or ".." path, or a hash that is not 64 characters, rejects the
            // whole manifest.
            if (entry.Path.Length == 0 || Path.IsPathRooted(entry.Path) || entry.Path.Contains("..") || entry.Sha256.Length != 64)
            {
                throw new Exception("the update list has a file it should not have (" + entry.Path + ")");
            }
            files.Add(entry);
        }
        // An empty list is refused here, because the cleanup after installing would otherwise
        // delete every file the installed list remembers.
        if (files.Count == 0) { throw new Exception("the update list is empty"); }

        // The launcher itself, when the manifest includes it.
        launcherEntry = null;
        object launcherThing;
        if (doc.TryGetValue("launcher", out launcherThing) && launcherThing is Dictionary<string, object>)
        {
            Dictionary<string, object> launcherDoc = (Dictionary<string, object>)launcherThing;
            Entry entry = new Entry();
            entry.Path = GameExe;
            entry.Sha256 = Convert.ToString(launcherDoc["sha256"]).ToLowerInvariant();
            entry.Size = Convert.ToInt64(launcherDoc["size"]);
            // A launcher hash that is not 64 characters just means no self-update, not a failed
            // manifest.
            if (entry.Sha256.Length == 64) { launcherEntry = entry; }
        }
        return files;
    }

    // If a newer launcher is listed, fetch it (gz from the content-addressed shelf), put it in
    // place of this one and start it - then true: the new launcher finishes the game
    // update for us. Any problem just means false, and the launcher updates the game as before.
    private static bool SelfUpdate(Entry launcher)
    {
        string own = Application.ExecutablePath;
        string old = own + ".old";
        string fresh = own + ".new";
        // The .old file is left behind by an earlier self-update, whose process may still be
        // running, so a failed delete is ignored and tried again next start.
        try { if (File.Exists(old)) { File.Delete(old); } } catch (Exception) { }

        if (Hash(own) == launcher.Sha256)
        {
            return false;  // no newer launcher
        }

        try
        {
            Say("Updating the launcher...", 0);
            DownloadFile(FileUrl(launcher.Sha256), fresh, delegate(long bytes)
            {
                Say("Updating the launcher...", launcher.Size > 0 ? (double)bytes / launcher.Size : 0);
            });
            if (Hash(fresh) != launcher.Sha256)
            {
                throw new Exception("the new launcher came damaged");
            }

            // Windows lets a running program be renamed: this one steps aside, the new one takes its place.
            File.Move(own, old);
            // If the new file cannot take this name, the old one is moved back so a launcher
            // always exists at this path.
            try
            {
                File.Move(fresh, own);
            }
            catch (Exception)
            {
                File.Move(old, own);
                throw;
            }
        }
        catch (Exception)
        {
            try { if (File.Exists(fresh)) { File.Delete(fresh); } } catch (Exception) { }
            return false;
        }

        // The arguments are passed on, but any existing --updated is dropped and exactly one is
        // appended. For example, --repair becomes "--repair" --updated.
        StringBuilder transfer = new StringBuilder();
        foreach (string argument in arguments)
        {
            if (argument != "--updated")
            {
                transfer.Append('"').Append(argument.Replace("\"", "\\\"")).Append("\" ");
            }
        }
        transfer.Append("--updated");

        try
        {
            ProcessStartInfo info = new ProcessStartInfo(own, transfer.ToString());
            info.WorkingDirectory = Path.GetDirectoryName(own);
            info.UseShellExecute = false;
            Process.Start(info);
            return true;
        }
        catch (Exception)
        {
            return false;  // the old launcher carries on
        }
    }

    private static void Update(string gameDir, string version, List<Entry> files)
    {
        // The list of files we put in place last time: that is what lets us put right anything
        // a game version left behind, later. (The manifest stops listing a file once a version
        // stops shipping it; the game's own saves and settings are not on it and are never touched.)
        string listPath = Path.Combine(gameDir, InstalledList);
        string[] remembered = File.Exists(listPath) ? File.ReadAllLines(listPath) : new string[0];
        string rememberedVersion = remembered.Length > 0 ? remembered[0] : "";
        // Contents are hashed only on a repair or a version change, and a missing list counts as a
        // change because its version reads as "". Otherwise a matching size is enough.
        bool full = repair || rememberedVersion != version;

        // What actually needs fetching: not already there, with the right size, and (on a repair
        // or a version change) the right contents too.
        List<Entry> need = new List<Entry>();
        long total = 0;
        for (int i = 0; i < files.Count; i++)
        {
            Entry entry = files[i];
            string target = Path.Combine(gameDir, entry.Path);
            Say("Checking " + entry.Path + "...", 0);
            // The size check comes first, so a file with the wrong size is never hashed.
            bool present = File.Exists(target) && new FileInfo(target).Length == entry.Size
                           && (!full || Hash(target) == entry.Sha256);
            if (!present) { need.Add(entry); total += entry.Size; }
        }

        // With nothing to fetch, only the same version stops here. A new version goes on below,
        // which installs nothing but removes what the last version left behind and updates the
        // list, so later runs go back to the size-only check.
        if (need.Count == 0 && rememberedVersion == version) { return; }

        // Stage the new files beside the game, then put them in place.
        string staging = Path.Combine(gameDir, ".update");
        // The staging folder is emptied so partial files from an interrupted run are never
        // installed.
        if (Directory.Exists(staging)) { Directory.Delete(staging, true); }
        Directory.CreateDirectory(staging);

        long done = 0;
        string label = (rememberedVersion.Length == 0 ? "Downloading the game" : "Updating");
        foreach (Entry entry in need)
        {
            string staged = Path.Combine(staging, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            long before = done;

            Exception lastTrouble = null;
            bool got = false;
            for (int attempt = 1; attempt <= Attempts && !got; attempt++)
            {
                try
                {
                    // Each attempt restarts the count from the total before this file, so a failed
                    // partial download is not counted twice.
                    done = before;
                    DownloadFile(FileUrl(entry.Sha256), staged, delegate(long bytes)
                    {
                        done = before + bytes;
                        string text = label + " (" + Megabytes(done) + " of " + Megabytes(total) + " MB)";
                        Say(text, total > 0 ? (double)done / total : 1);
                    });
                    if (Hash(staged) != entry.Sha256) { throw new Exception(entry.Path + " came damaged"); }
                    got = true;
                }
                catch (Exception exc)
                {
                    lastTrouble = exc;
                    // Closing the window returns without installing, and Work then sees closed and
                    // does not start the game.
                    if (closed) { return; }
                    // After each failed attempt the wait is 1 s, then 2 s, then 3 s.
                    Thread.Sleep(1000 * attempt);
                }
            }
            if (!got) { throw new Exception("Downloading " + entry.Path + " failed: " + (lastTrouble == null ? "" : lastTrouble.Message)); }
            // The running count is set to exactly this file's manifest size, keeping it in step
            // with total.
            done = before + entry.Size;
        }

        Say("Installing...", 1);
        // Nothing is replaced until every needed file is downloaded and hash-checked, so a failed
        // download leaves the installed game as it was.
        foreach (Entry entry in need)
        {
            string target = Path.Combine(gameDir, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            try
            {
                // File.Move fails when the destination exists, so the old file is deleted first. A
                // running game holding the file surfaces as the exceptions below.
                if (File.Exists(target)) { File.Delete(target); }
                File.Move(Path.Combine(staging, entry.Path), target);
            }
            catch (IOException)
            {
                throw new Exception("Could not replace " + entry.Path + ". Is TelviTo still running? Close it and start the launcher again.");
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception("Could not replace " + entry.Path + ". Is TelviTo still running? Close it and start the launcher again.");
            }
        }

        // Put right anything the last version left behind: every game file the list remembers that
        // this version no longer ships. Files the game wrote itself are never in that list, so
        // they are never removed. A file still in use is left to be tidied up another time.
        HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry entry in files) { wanted.Add(entry.Path); }
        for (int i = 1; i < remembered.Length; i++)
        {
            string path = remembered[i];
            // Lines containing ".." are skipped so a list entry never deletes outside the game
            // folder.
            if (path.Length > 0 && !wanted.Contains(path) && !path.Contains(".."))
            {
                try { File.Delete(Path.Combine(gameDir, path)); } catch (Exception) { }
            }
        }
        // The list is written only after installing, so if installing throws, the previous list
        // survives and its leftovers can still be found next run.
        WriteList(listPath, version, files);

        try { Directory.Delete(staging, true); } catch (Exception) { }
    }

    private static void WriteList(string listPath, string version, List<Entry> files)
    {
        StringBuilder text = new StringBuilder();
        text.AppendLine(version);
        foreach (Entry entry in files) { text.AppendLine(entry.Path); }
        File.WriteAllText(listPath, text.ToString());
    }

    // ----- downloads -----

    private static string FileUrl(string sha256)
    {
        // The shelf sits beside the manifest, giving the manifest's folder plus gz/<sha256>.gz.
        return ManifestUrl.Substring(0, ManifestUrl.LastIndexOf('/') + 1) + "gz/" + sha256 + ".gz";
    }

    private static HttpWebRequest Request(string url, int timeout)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "TelviToLauncher/2";
        request.Timeout = timeout;
        request.ReadWriteTimeout = 30000;
        request.Headers.Add("Cache-Control", "no-cache");
        return request;
    }

    private static string Download(string url, int timeout)
    {
        using (WebResponse response = Request(url, timeout).GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    private static void DownloadFile(string url, string target, Action<long> progress)
    {
        // A shelf file arrives zipped: expand it as it is written, so the hash taken afterwards
        // is of the real game file - exactly what the manifest says it should be.
        using (WebResponse response = Request(url, 30000).GetResponse())
        using (Stream source = response.GetResponseStream())
        using (GZipStream unzip = new GZipStream(source, CompressionMode.Decompress))
        using (FileStream sink = File.Create(target))
        {
            byte[] buffer = new byte[81920];
            long written = 0;
            int read;
            while ((read = unzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Throwing here ends the download once the window closes, and Update's retry loop
                // then sees closed and returns.
                if (closed) { throw new Exception("closed"); }
                sink.Write(buffer, 0, read);
                written += read;
                progress(written);
            }
        }
    }

    private static string Hash(string path)
    {
        using (SHA256 algorithm = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            byte[] digest = algorithm.ComputeHash(stream);
            StringBuilder text = new StringBuilder();
            // The x2 format gives 64 lowercase hex characters, matching the lowercased manifest
            // hashes.
            foreach (byte piece in digest) { text.Append(piece.ToString("x2")); }
            return text.ToString();
        }
    }

    private static string Megabytes(long bytes)
    {
        // 5,242,880 bytes gives "5.0".
        return (bytes / (double)(1024 * 1024)).ToString("0.0");
    }
}
