// Stand-in for the game's download site. It writes the shelf that the launcher reads into a shelf
// folder - client/manifest2.json and client/gz/<sha256>.gz, each the gzipped game file - and
// serves the shelf folder as plain files over HTTP on 127.0.0.1.
// Usage: DownloadSite.exe PORT SHELF [GAMEFILES VERSION [LAUNCHER]]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class DownloadSite
{
    private static void Main(string[] args)
    {
        string shelf = args[1];
        if (args.Length >= 4) { Publish(shelf, args[2], args[3], args.Length >= 5 ? args[4] : null); }
        Serve(int.Parse(args[0]), shelf);
        Console.WriteLine("Serving " + shelf + " on http://127.0.0.1:" + args[0] + "/client/manifest2.json");
        Thread.Sleep(Timeout.Infinite);
    }

    // Puts every file below gameFiles on the shelf and lists them, with the launcher if one is given.
    public static void Publish(string shelf, string gameFiles, string version, string launcher)
    {
        string client = Path.Combine(shelf, "client");
        Directory.CreateDirectory(Path.Combine(client, "gz"));
        string root = Path.GetFullPath(gameFiles).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string[] paths = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        Array.Sort(paths, StringComparer.Ordinal);

        List<object> files = new List<object>();
        foreach (string path in paths)
        {
            Dictionary<string, object> item = Shelve(client, path);
            item["path"] = path.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
            files.Add(item);
        }
        Dictionary<string, object> manifest = new Dictionary<string, object>();
        manifest["version"] = version;
        manifest["files"] = files;
        if (launcher != null) { manifest["launcher"] = Shelve(client, launcher); }
        File.WriteAllText(Path.Combine(client, "manifest2.json"), new JavaScriptSerializer().Serialize(manifest));
    }

    // Writes client/gz/<sha256>.gz for one file and gives its sha256 and size.
    private static Dictionary<string, object> Shelve(string client, string path)
    {
        byte[] data = File.ReadAllBytes(path);
        StringBuilder sha256 = new StringBuilder();
        using (SHA256 algorithm = SHA256.Create())
        {
            foreach (byte piece in algorithm.ComputeHash(data)) { sha256.Append(piece.ToString("x2")); }
        }
        using (FileStream sink = File.Create(Path.Combine(client, "gz", sha256 + ".gz")))
        using (GZipStream zip = new GZipStream(sink, CompressionMode.Compress))
        {
            zip.Write(data, 0, data.Length);
        }
        Dictionary<string, object> item = new Dictionary<string, object>();
        item["sha256"] = sha256.ToString();
        item["size"] = data.LongLength;
        return item;
    }

    // Serves the files below shelf on a background thread; a file that isn't there is a 404.
    public static void Serve(int port, string shelf)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Thread worker = new Thread(delegate()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }  // stopped
                string file = Path.Combine(shelf, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                try
                {
                    if (File.Exists(file))
                    {
                        byte[] body = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (Exception) { /* the client went away */ }
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }
}
