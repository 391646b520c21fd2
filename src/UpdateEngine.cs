/*
 * Keeps a client folder in line with a release manifest fetched from an HTTPS feed. Check parses
 * and verifies the manifest against PublicKey and compares local sizes and hashes to build a Plan
 * of changed and removed files. Install downloads objects into a hash-named cache under .gallavia,
 * where downloads can resume, and stages them in a transaction folder. It then writes a journal,
 * swaps files into place while keeping backups, and stores the manifest envelope as
 * installed.release.json. Recover undoes a half-applied transaction from that journal, and Launch
 * starts the client only once a plan reports nothing left to change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
namespace Gallavia {
public sealed class UpdateEngine {
    public readonly string Root, PublicKey;
    public readonly Uri Feed;
    /// <summary>
    /// BeforeCommit receives each journal path just before that file is moved into place.
    /// RunningOverride, when set, replaces process detection in GameRunning.
    /// </summary>
    public Action<string> BeforeCommit;
    public Func<bool> RunningOverride;
    readonly bool allowHttp; readonly Action<UpdateProgress> progress;
    string State(string p) { return Safety.Child(Root, ".gallavia/" + p, false); }
    public UpdateEngine(string root, Uri feed, string publicKey, Action<UpdateProgress> report = null, bool testHttp = false) {
        string full = Path.GetFullPath(root);
        // Rejects a drive root and the Windows, System and user-profile folders. Paths are
        // compared case-insensitively with trailing backslashes trimmed, so both "C:\" and
        // "C:\Windows\" are refused.
        if (full.TrimEnd('\\').Equals(Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.System), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }.Any(p => !String.IsNullOrEmpty(p) && full.TrimEnd('\\').Equals(p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Choose a dedicated client folder.");
        Root = full.TrimEnd('\\'); Feed = feed; PublicKey = publicKey; progress = report ?? (_ => {}); allowHttp = testHttp;
        // The trailing slash matters for relative resolution: with a base path of /updates/,
        // "files/x" resolves to /updates/files/x, but with /updates it would resolve to /files/x.
        if (!feed.IsAbsoluteUri || (!testHttp && feed.Scheme != Uri.UriSchemeHttps) || !feed.AbsolutePath.EndsWith("/")) throw new ArgumentException("A secure update endpoint is required."); }
    public bool GameRunning() {
        if (RunningOverride != null) return RunningOverride();
        // Matches processes by the full path of their main module against this root's executable.
        // A process whose module cannot be read is treated as running, and each Process is
        // disposed.
        foreach (Process p in Process.GetProcessesByName("Metin2Distribute")) try { if (Path.GetFullPath(p.MainModule.FileName).Equals(Path.Combine(Root, "Metin2Distribute.exe"), StringComparison.OrdinalIgnoreCase)) return true; } catch { return true; } finally { p.Dispose(); }
        return false; }
    /// <summary>
    /// Redirects and automatic decompression are off, so sizes and hashes apply to the raw body the
    /// feed itself returns.
    /// </summary>
    HttpWebRequest Request(Uri uri) { HttpWebRequest r=(HttpWebRequest)WebRequest.Create(uri); r.Method="GET"; r.AllowAutoRedirect=false; r.Timeout=20000; r.ReadWriteTimeout=20000; r.UserAgent="GarsaDex/1.0"; r.AutomaticDecompression=DecompressionMethods.None; return r; }
    byte[] FetchManifest(CancellationToken ct) {
        // The tick query string and the no-store cache policy keep caches from serving an old
        // manifest.
        HttpWebRequest r = Request(new Uri(Feed, "release.json?t=" + DateTime.UtcNow.Ticks)); r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (ct.Register(r.Abort)) using (HttpWebResponse resp=(HttpWebResponse)r.GetResponse()) using (Stream s=resp.GetResponseStream()) using (MemoryStream ms=new MemoryStream()) {
            if (resp.StatusCode!=HttpStatusCode.OK) throw new IOException("Update server did not return a release.");
            // Checked after each 64 KiB chunk, so at most one chunk past 10 MiB is read before the
            // manifest is rejected.
            byte[] b = new byte[64*1024]; int n; while ((n=s.Read(b,0,b.Length))>0) { ct.ThrowIfCancellationRequested(); ms.Write(b,0,n); if (ms.Length>10*1024*1024L) throw new InvalidDataException("Update metadata is too large."); }
            return ms.ToArray(); } }
    public Plan Check(CancellationToken ct) { using (new InstallLock(Root)) return CheckUnlocked(ct); }
    Plan CheckUnlocked(CancellationToken ct) {
        ct.ThrowIfCancellationRequested(); progress(new UpdateProgress("checking", "", 0, 1, 0));
        byte[] raw = FetchManifest(ct); Release r = Data.Verify(raw, PublicKey);
        // Refuses manifests that require a launcher version above 1.0.0.0.
        if (new Version(r.minLauncherVersion) > new Version("1.0.0.0")) throw new InvalidOperationException("A newer Garsadex is required.");
        // A leftover journal means an earlier install was interrupted. It is rolled back before
        // anything is compared, and only while the game is closed.
        if (File.Exists(State("journal.json"))) { if (GameRunning()) throw new IOException("Close the game to finish recovering an interrupted update."); Recover(); }
        // An unreadable or invalid receipt counts as no receipt. The rollback check and the
        // removal list are then skipped.
        Release installed=null; try { if (File.Exists(State("installed.release.json"))) installed=Data.Verify(File.ReadAllBytes(State("installed.release.json")),PublicKey); } catch (System.Security.Cryptography.CryptographicException) {} catch (InvalidDataException) {}
        // A release with a lower sequence than the installed receipt is rejected; an equal
        // sequence is accepted.
        if (installed!=null && r.sequence<installed.sequence) throw new System.Security.Cryptography.CryptographicException("The update server offered an older release.");
        Plan p=new Plan { release=r, envelope=raw, fresh=!File.Exists(Path.Combine(Root,"Metin2Distribute.exe")) }; int i=0;
        // A file is queued if it is missing, its size differs or its hash differs. The cheap size
        // check comes first, so most unchanged files are hashed once. Progress is reported every
        // 16 files and on the last one.
        foreach (ClientFile f in r.files) { ct.ThrowIfCancellationRequested(); string dst=Safety.Child(Root,f.path,true); if (!File.Exists(dst) || new FileInfo(dst).Length!=f.size || Data.HashFile(dst)!=f.sha256) { p.changed.Add(f); p.downloadBytes+=f.size; } if (++i%16==0 || i==r.files.Count) progress(new UpdateProgress("checking",f.path,i,r.files.Count,0)); }
        // Removed paths are those in the installed receipt but absent from the new release,
        // compared case-insensitively.
        if (installed!=null) { HashSet<string> names=new HashSet<string>(r.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase); p.removed.AddRange(installed.files.Where(f=>!names.Contains(f.path)).Select(f=>f.path)); }
        // For a fresh install with a bundle, the estimate is the bundle plus any file absent from
        // the bundle baseline or differing from it. For example, a 500 MB bundle with one changed
        // 10 MB file gives 510 MB. Duplicate paths make ToDictionary throw.
        if (p.fresh && r.bundle!=null) { var baseline=(r.bundle.files ?? r.files).ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase); p.downloadBytes=r.bundle.size+r.files.Where(f=>!baseline.ContainsKey(f.path) || baseline[f.path].sha256!=f.sha256).Sum(f=>f.size); }
        return p; }
    /// <summary>
    /// Objects are cached by hash under .gallavia/cache. previous and total only shape progress
    /// reports.
    /// </summary>
    public string Download(string hash,long size,CancellationToken ct,long previous,long total) {
        if (!Data.GoodHash(hash)) throw new InvalidDataException("Invalid object hash.");
        string dst=State("cache/"+hash), part=dst+".partial"; Directory.CreateDirectory(Path.GetDirectoryName(dst));
        // A cached object counts only if its size and hash match, and it is reported as already
        // downloaded.
        if (File.Exists(dst) && new FileInfo(dst).Length==size && Data.HashFile(dst)==hash) { progress(new UpdateProgress("downloading","",previous+size,total,0)); return dst; }
        if (File.Exists(dst)) File.Delete(dst);
        long have = File.Exists(part) ? new FileInfo(part).Length : 0; if (have>size) { File.Delete(part); have=0; }
        // A full-length partial file is promoted if its hash matches. Otherwise it is discarded
        // and the download restarts.
        if (have==size && Data.HashFile(part)==hash) { File.Move(part,dst); return dst; } if (have==size) { File.Delete(part); have=0; }
        HttpWebRequest r=Request(new Uri(Feed,"files/"+hash)); if (have>0) r.AddRange(have);
        Stopwatch timer=Stopwatch.StartNew(); long firstHave=have;
        using (ct.Register(r.Abort)) using (HttpWebResponse resp=(HttpWebResponse)r.GetResponse()) {
            // A 200 reply ignored the range, so counting restarts at zero and FileMode.Create
            // truncates the partial file. A 206 reply must match "bytes have-N/size"; with 4096
            // bytes held of 10000, "bytes 4096-9999/10000" passes.
            if (resp.StatusCode==HttpStatusCode.OK) { have=0; firstHave=0; } else if (resp.StatusCode==HttpStatusCode.PartialContent) { if (!Regex.IsMatch(resp.Headers["Content-Range"]??"","^bytes "+have+"-[0-9]+/"+size+"$")) throw new InvalidDataException("Invalid resumed download range."); } else throw new IOException("Download server rejected the request.");
            using (Stream input=resp.GetResponseStream()) using (FileStream output=new FileStream(part,have==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,1024*1024,FileOptions.SequentialScan)) {
                byte[] b=new byte[1024*1024]; int n;
                // Speed counts only bytes fetched in this call, divided by elapsed seconds with a
                // 0.1 s floor.
                while ((n=input.Read(b,0,b.Length))>0) { ct.ThrowIfCancellationRequested(); if (have+n>size) throw new InvalidDataException("Download exceeds expected size."); output.Write(b,0,n); have+=n; progress(new UpdateProgress("downloading","",previous+have,total,(have-firstHave)/Math.Max(.1,timer.Elapsed.TotalSeconds))); }
        } }
        // A short transfer keeps the .partial file, so the next call resumes from its length.
        ct.ThrowIfCancellationRequested(); if (have!=size) throw new EndOfStreamException("Download interrupted. It can be resumed.");
        if (Data.HashFile(part)!=hash) { File.Delete(part); throw new System.Security.Cryptography.CryptographicException("Downloaded file failed its SHA256 check."); }
        File.Move(part,dst); return dst; }
    public void Install(Plan plan, string language, CancellationToken ct) { using (new InstallLock(Root)) InstallUnlocked(plan,language,ct); }
    void InstallUnlocked(Plan plan, string language, CancellationToken ct) {
        if (GameRunning()) throw new IOException("Close the game before installing updates.");
        Recover(); Directory.CreateDirectory(Root);
        Safety.Child(Root, ".gallavia/state", false);
        // Sums the current on-disk size of every file that will be replaced or removed, because
        // backups of those files stay in the transaction folder until commit.
        long current=plan.changed.Select(f=>Safety.Child(Root,f.path,true)).Concat(plan.removed.Select(p=>Safety.Child(Root,p,true))).Where(File.Exists).Sum(p=>new FileInfo(p).Length);
        // For example, 100 MB of changed files, 80 MB of current files and no bundle need 200 + 80
        // + 64 = 344 MB free.
        long need=plan.changed.Sum(f=>f.size)*2+current+(plan.fresh && plan.release.bundle!=null?plan.release.bundle.size:0)+64L*1024*1024;
        if (new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace<need) throw new IOException("Not enough free disk space for a safe installation.");
        // Each attempt gets its own tx-<32 hex> folder, whose new subfolder mirrors the client
        // layout.
        string tx="tx-"+Guid.NewGuid().ToString("N"), txPath=State(tx), stage=Path.Combine(txPath,"new"); Directory.CreateDirectory(stage);
        // The finally at the end deletes the transaction folder unless a journal survives, because
        // Recover needs the backups it holds.
        try {
            if (plan.fresh && plan.release.bundle!=null) {
                var b=plan.release.bundle; string zip=Download(b.sha256,b.size,ct,0,plan.downloadBytes); var wanted=(b.files ?? plan.release.files).ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase); var done=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every zip entry must be an expected path, seen once, with the expected length.
                // Its hash is checked after extraction, and ExtractToFile refuses to overwrite.
                using (ZipArchive a=ZipFile.OpenRead(zip)) { int extracted=0; foreach (ZipArchiveEntry e in a.Entries) { ct.ThrowIfCancellationRequested(); Safety.Validate(e.FullName,true); ClientFile f; if (!wanted.TryGetValue(e.FullName,out f) || !done.Add(e.FullName) || e.Length!=f.size) throw new InvalidDataException("Base client contains unexpected files."); string dst=Safety.Child(stage,e.FullName,true); Directory.CreateDirectory(Path.GetDirectoryName(dst)); e.ExtractToFile(dst,false); if (Data.HashFile(dst)!=f.sha256) throw new System.Security.Cryptography.CryptographicException("Base client file failed verification."); if (++extracted%16==0 || extracted==wanted.Count) progress(new UpdateProgress("preparing",e.FullName,extracted,wanted.Count,0)); } }
                if (done.Count!=wanted.Count) throw new InvalidDataException("Base client is incomplete."); long have=b.size;
                // Changed files already matching inside the extracted bundle are kept. Only the
                // rest are downloaded over them.
                foreach (ClientFile f in plan.changed) { ct.ThrowIfCancellationRequested(); string dst=Safety.Child(stage,f.path,true); if (!File.Exists(dst) || new FileInfo(dst).Length!=f.size || Data.HashFile(dst)!=f.sha256) { string src=Download(f.sha256,f.size,ct,have,plan.downloadBytes); Directory.CreateDirectory(Path.GetDirectoryName(dst)); File.Copy(src,dst,true); have+=f.size; } }
            } else { long have=0; foreach (ClientFile f in plan.changed) { ct.ThrowIfCancellationRequested(); string src=Download(f.sha256,f.size,ct,have,plan.downloadBytes); string dst=Safety.Child(stage,f.path,true); Directory.CreateDirectory(Path.GetDirectoryName(dst)); File.Copy(src,dst,false); have+=f.size; } }
            // Checked again because downloading can take long enough for the game to start
            // meanwhile.
            ct.ThrowIfCancellationRequested(); if (GameRunning()) throw new IOException("Close the game before applying the downloaded update.");
            // Storing the previous receipt lets Recover restore it exactly if this commit is
            // undone.
            Journal journal=new Journal { transaction=tx, previousReceipt=File.Exists(State("installed.release.json"))?Convert.ToBase64String(File.ReadAllBytes(State("installed.release.json"))):null };
            // The client executable is ordered after every other changed file.
            foreach (ClientFile f in plan.changed.OrderBy(f=>f.path.Equals("Metin2Distribute.exe",StringComparison.OrdinalIgnoreCase)?1:0)) journal.entries.Add(new JournalEntry { path=f.path, existed=File.Exists(Safety.Child(Root,f.path,true)) });
            // Inserting at index 0 puts removals ahead of replacements, in reverse order of
            // plan.removed.
            foreach (string p in plan.removed) journal.entries.Insert(0,new JournalEntry { path=p,existed=File.Exists(Safety.Child(Root,p,true)),remove=true });
            FileStream exeLock=null; string exe=Path.Combine(Root,"Metin2Distribute.exe");
            try {
                // Holding the executable open with only delete sharing keeps other opens out while
                // still allowing it to be replaced or moved.
                if (File.Exists(exe)) exeLock=new FileStream(exe,FileMode.Open,FileAccess.ReadWrite,FileShare.Delete);
                // The journal is written before any file moves, so an interruption at any later
                // step leaves a record for Recover.
                Safety.AtomicWrite(State("journal.json"),Data.Bytes(journal)); int i=0;
                // Existing files go to tx/backup, either by File.Replace or, for removals, by a
                // move. New files are moved straight out of the stage.
                foreach (JournalEntry e in journal.entries) { if (BeforeCommit!=null) BeforeCommit(e.path); string dst=Safety.Child(Root,e.path,true), bak=Safety.Child(Path.Combine(txPath,"backup"),e.path,true); Directory.CreateDirectory(Path.GetDirectoryName(dst)); Directory.CreateDirectory(Path.GetDirectoryName(bak)); if (e.existed) { if (e.remove) File.Move(dst,bak); else File.Replace(Safety.Child(stage,e.path,true),dst,bak); } else if (!e.remove) File.Move(Safety.Child(stage,e.path,true),dst); progress(new UpdateProgress("installing",e.path,++i,journal.entries.Count,0)); }
                // Deleting the journal after the receipt is written is the commit point; any
                // failure before it rolls back.
                Safety.AtomicWrite(State("installed.release.json"),plan.envelope); File.Delete(State("journal.json"));
            } catch { if (exeLock!=null) { exeLock.Dispose(); exeLock=null; } Recover(); throw; } finally { if (exeLock!=null) exeLock.Dispose(); }
            SaveLocale(language); CreateDefaults(); progress(new UpdateProgress("ready","",1,1,0));
        } catch (WebException) { if (ct.IsCancellationRequested) throw new OperationCanceledException(); throw; } finally { if (!File.Exists(State("journal.json"))) Safety.DeleteTree(Root,txPath); }
    }
    public void Recover() { using (new InstallLock(Root)) RecoverUnlocked(); }
    void RecoverUnlocked() {
        // Processes journal entries in reverse commit order. Each backup is put back in place. A
        // file that did not exist before is deleted only if it left the stage and now sits in the
        // client folder.
        string p=State("journal.json"); if (!File.Exists(p)) return; if (GameRunning()) throw new IOException("Close the game to recover an interrupted update.");
        // The transaction name must match tx- plus 32 hex digits before it is used as a folder
        // path.
        Journal j=Data.Parse<Journal>(File.ReadAllBytes(p)); if (!Regex.IsMatch(j.transaction??"","^tx-[a-f0-9]{32}$")) throw new InvalidDataException("Invalid recovery record."); string tx=State(j.transaction);
        foreach (JournalEntry e in j.entries.AsEnumerable().Reverse()) {
            string dst=Safety.Child(Root,e.path,true), bak=Safety.Child(Path.Combine(tx,"backup"),e.path,true), neu=Safety.Child(Path.Combine(tx,"new"),e.path,true);
            if (File.Exists(bak)) { Directory.CreateDirectory(Path.GetDirectoryName(dst)); if (File.Exists(dst)) File.Replace(bak,dst,null); else File.Move(bak,dst); }
            else if (!e.existed && !e.remove && !File.Exists(neu) && File.Exists(dst)) File.Delete(dst); }
        // Puts back the previous receipt, or removes the receipt if there was none, so the next
        // Check compares against the pre-install state.
        if (j.previousReceipt!=null) Safety.AtomicWrite(State("installed.release.json"),Convert.FromBase64String(j.previousReceipt)); else if (File.Exists(State("installed.release.json"))) File.Delete(State("installed.release.json"));
        File.Delete(p); Safety.DeleteTree(Root,tx); }
    public void SaveLocale(string language) {
        if (Array.IndexOf(new[] {"en","de","fr","es","it","pt","pl","tr","ro","hu","cz","dk","gr","nl","ru"},language)<0) throw new ArgumentException("Unsupported language.");
        // pl, ro, hu and cz map to 1250, tr to 1254, gr to 1253 and ru to 1251; every other code
        // gets 1252. Polish therefore writes "10000 1250 pl".
        int cp = new[] {"pl","ro","hu","cz"}.Contains(language)?1250:language=="tr"?1254:language=="gr"?1253:language=="ru"?1251:1252;
        Safety.AtomicWrite(Safety.Child(Root,"locale.cfg",false),Encoding.ASCII.GetBytes("10000 "+cp+" "+language+"\r\n")); }
    public static string ReadClientLocale(string root) {
        try {
            // Splits on any whitespace. The file counts only with exactly three tokens and a
            // supported third token, and any read error yields null.
            string[] parts=File.ReadAllText(Path.Combine(root,"locale.cfg"),Encoding.ASCII).Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
            return parts.Length==3 && Array.IndexOf(new[] {"en","de","fr","es","it","pt","pl","tr","ro","hu","cz","dk","gr","nl","ru"},parts[2])>=0 ? parts[2] : null;
        } catch { return null; }
    }
    public void EnsureLaunchLocale(string fallback) {
        // Keep any locale the client already knows. Existing installations and
        // files copied by hand must not be overwritten by the launcher's own
        // language preference.
        if (ReadClientLocale(Root) == null) SaveLocale(fallback);
    }
    public void SetWindowMode(bool maximized) {
        CreateDefaults();
        string config = Safety.Child(Root, "metin2.cfg", false);
        // Drops lines whose first token is WINDOWED, BORDERLESS or MAXIMIZED in any case. The
        // replacements are appended at the end.
        List<string> kept = File.ReadAllLines(config, Encoding.Default).Where(l => {
            string[] parts = l.TrimStart().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 || Array.IndexOf(new[] { "WINDOWED", "BORDERLESS", "MAXIMIZED" }, parts[0].ToUpperInvariant()) < 0;
        }).ToList();
        kept.Add("WINDOWED 1");
        kept.Add("BORDERLESS 0");
        kept.Add("MAXIMIZED " + (maximized ? "1" : "0"));
        // Unlike the filter above, this match is case-sensitive and needs a space or tab after the
        // keyword. The size is then fixed at 1280x720.
        kept.RemoveAll(l => { string t=l.TrimStart(); return t.StartsWith("WIDTH ") || t.StartsWith("HEIGHT ") || t.StartsWith("WIDTH\t") || t.StartsWith("HEIGHT\t"); });
        kept.Add("WIDTH 1280");
        kept.Add("HEIGHT 720");
        Safety.AtomicWrite(config, Encoding.Default.GetBytes(String.Join("\r\n", kept) + "\r\n"));
    }
    public void CreateDefaults() {
        foreach (string d in new[]{"mark","upload","screenshot"}) Directory.CreateDirectory(Safety.Child(Root,d,false));
        string cfg=Safety.Child(Root,"metin2.cfg",false);
        // Written only when the file is absent, so existing settings survive.
        if (!File.Exists(cfg)) File.WriteAllText(cfg,"WIDTH 1280\r\nHEIGHT 720\r\nBPP 32\r\nFREQUENCY 60\r\nWINDOWED 1\r\nMUSIC_VOLUME 0.090\r\nVOICE_VOLUME 2\r\nSOFTWARE_TILING 2\r\nSHADOW_LEVEL 2\r\nPRE_LOADING_DELAY_TIME 20\r\n",Encoding.ASCII);
    }
    public void Launch(Plan verified, string language) {
        using (new InstallLock(Root)) {
            // Requires a plan showing nothing left to change, which in practice is a Check made
            // after installing.
            if (verified==null || verified.changed.Count!=0 || verified.removed.Count!=0) throw new InvalidOperationException("Install the available update first.");
            if (GameRunning()) throw new IOException("The game is already running.");
            // Rewrites the receipt from the verified envelope so it matches the release that was
            // checked.
            Recover(); EnsureLaunchLocale(language); CreateDefaults(); Safety.AtomicWrite(State("installed.release.json"),verified.envelope);
            Process.Start(new ProcessStartInfo(Path.Combine(Root,"Metin2Distribute.exe")){WorkingDirectory=Root,UseShellExecute=true});
        }
    }
}
}
