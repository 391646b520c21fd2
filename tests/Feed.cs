/*
 * Serves signed test releases from memory over HTTP on a loopback port. Publish stores each file
 * under files/<sha256>, can zip a subset into a base bundle, and signs release.json with a key
 * pair generated once per process. A background thread answers requests from the Files map and
 * honours an open-ended Range header, recording every request's Range value (or null) in Ranges so
 * tests can check resumption. Publishing and serving run on different threads, so both touch Files
 * and Ranges only inside a lock on Files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
namespace Gallavia.Tests {
// A loopback update feed for the tests: publishes releases signed with Data.Sign and serves them with Range support.
public sealed class Feed : IDisposable {
    public static readonly string Key, Public;
    /// <summary>
    /// PersistKeyInCsp false keeps the generated key out of the machine key store; the one pair is
    /// shared by every Feed in the process.
    /// </summary>
    static Feed() { using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; Key = rsa.ToXmlString(true); Public = rsa.ToXmlString(false); } }
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Ranges = new List<string>();
    public readonly Uri Uri; readonly HttpListener listener = new HttpListener();
    public Feed() {
        // Binding to port 0 lets the system pick a free port, which is released at once for
        // HttpListener to use.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Uri = new Uri("http://127.0.0.1:" + port + "/"); listener.Prefixes.Add(Uri.ToString()); listener.Start();
        new Thread(Serve) { IsBackground = true }.Start(); }
    void Serve() {
        while (listener.IsListening) {
            // GetContext throws once Dispose closes the listener, which ends this thread.
            HttpListenerContext c; try { c = listener.GetContext(); } catch { return; }
            byte[] b; string range = c.Request.Headers["Range"]; long from = 0;
            // The request path without its leading slash is the key into Files.
            lock (Files) { Ranges.Add(range); Files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out b); }
            try {
                if (b == null) c.Response.StatusCode = 404;
                else {
                    // Only ranges of the form bytes=N- are handled. For bytes=1200- on a 5000-byte
                    // file the reply is 206 with Content-Range bytes 1200-4999/5000 and the last
                    // 3800 bytes.
                    if (range != null) { from = long.Parse(range.Substring(6).TrimEnd('-')); c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (b.Length - 1) + "/" + b.Length); }
                    c.Response.ContentLength64 = b.Length - from; c.Response.OutputStream.Write(b, (int)from, (int)(b.Length - from)); }
                c.Response.Close();
            } catch { } } }
    /// <summary>
    /// Takes alternating path and text arguments and stores each text as UTF-8; a repeated path
    /// keeps its last text.
    /// </summary>
    public static Dictionary<string, byte[]> Client(params string[] pathsAndTexts) {
        var d = new Dictionary<string, byte[]>();
        for (int i = 0; i < pathsAndTexts.Length; i += 2) d[pathsAndTexts[i]] = System.Text.Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
        return d; }
    /// <summary>
    /// Each call replaces release.json; identical contents share one files/ entry. Every bundled
    /// path must be a key in the client map.
    /// </summary>
    public Release Publish(long sequence, Dictionary<string, byte[]> client, params string[] bundled) {
        var r = new Release { sequence = sequence, version = "1.0." + sequence, publishedUtc = "2026-12-11T00:00:00Z" };
        r.notes["en"] = "Release " + sequence;
        lock (Files) {
            foreach (var f in client) { string h = Data.Sha(f.Value); Files["files/" + h] = f.Value; r.files.Add(new ClientFile { path = f.Key, sha256 = h, size = f.Value.Length }); }
            if (bundled.Length > 0) {
                var ms = new MemoryStream();
                // The zip is left open on the stream so that, once the archive is disposed and
                // complete, its bytes can still be read.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) foreach (string p in bundled) using (Stream s = zip.CreateEntry(p).Open()) s.Write(client[p], 0, client[p].Length);
                byte[] z = ms.ToArray(); Files["files/" + Data.Sha(z)] = z;
                r.bundle = new Bundle { sha256 = Data.Sha(z), size = z.Length, files = r.files.Where(f => bundled.Contains(f.path)).ToList() }; }
            Files["release.json"] = Data.Sign(r, Key); }
        return r; }
    public static string NewFolder() { string d = Path.Combine(Path.GetTempPath(), "gallavia-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    public void Dispose() { listener.Close(); }
}
}
