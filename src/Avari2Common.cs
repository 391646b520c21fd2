/*
 * Defines the signed release manifest and the helpers an updater uses around it. Sign serializes a
 * release to JSON, signs those bytes with RSA over SHA-256, and wraps payload and signature as
 * base64 in an envelope. Verify checks that signature before parsing and then validates every file
 * entry. Safety maps slash-separated relative paths onto a client root, rejecting escapes, device
 * names, personal folders and reparse points, and also provides atomic writes and cleanup confined
 * to the .gallavia folder. InstallLock holds a global named mutex per root, so only one updater
 * works on a client at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Gallavia {
    // Wire schema 1 uses System.Web.Script.Serialization: the launcher targets
    // .NET 4.x JSON support (no external package). Data contracts stay plain
    // public fields.
    public class ClientFile {
        /// <summary>
        /// Forward-slash relative path, checked by Safety.Validate when a release is verified.
        /// </summary>
        public string path;
        /// <summary>
        /// Lowercase 64-character hex digest, the form that Hex produces and GoodHash accepts.
        /// </summary>
        public string sha256;
        public long size;
    }

    public class Bundle {
        public string sha256;
        public long size;
        public List<ClientFile> files;
    }

    public class Release {
        public int schema = 1;
        /// <summary>
        /// Verify rejects any value below 1.
        /// </summary>
        public long sequence;
        public string version;
        /// <summary>
        /// Must parse as System.Version, or Verify rejects the release.
        /// </summary>
        public string minLauncherVersion = "1.0.0.0";
        public string publishedUtc;
        public Bundle bundle;
        public List<ClientFile> files = new List<ClientFile>();
        public Dictionary<string, string> notes = new Dictionary<string, string>();
    }

    public class Envelope {
        public string payload;
        public string signature;
    }

    public class UpdateProgress {
        public string phase;
        public string path;
        public long done;
        public long total;
        public double bytesPerSecond;

        public UpdateProgress(string p, string f, long d, long t, double speed = 0) {
            phase = p; path = f; done = d; total = t; bytesPerSecond = speed;
        }
    }

    public class Plan {
        public Release release;
        public byte[] envelope;
        public List<ClientFile> changed = new List<ClientFile>();
        public List<string> removed = new List<string>();
        public long downloadBytes;
        public bool fresh;
    }

    public class JournalEntry {
        public string path;
        public bool existed;
        public bool remove;
    }

    public class Journal {
        public string transaction;
        public string previousReceipt;
        public List<JournalEntry> entries = new List<JournalEntry>();
    }

    public static class Data {
        /// <summary>
        /// A new serializer is built on each call, with a 12 MiB text limit and nesting depth 32.
        /// Larger manifests fail to parse, and Verify reports that as InvalidDataException.
        /// </summary>
        public static JavaScriptSerializer Json() {
            return new JavaScriptSerializer {
                MaxJsonLength = 12 * 1024 * 1024,
                RecursionLimit = 32
            };
        }

        public static byte[] Bytes(object value) {
            // UTF8Encoding(false) writes no byte-order mark, so the bytes Sign signs are exactly
            // the JSON text.
            return new UTF8Encoding(false).GetBytes(Json().Serialize(value));
        }

        public static T Parse<T>(byte[] b) {
            return Json().Deserialize<T>(Encoding.UTF8.GetString(b));
        }

        public static string Sha(byte[] b) {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b));
        }

        public static string Hex(byte[] b) {
            // Bytes {0xAB, 0x01} give "ab01". A SHA-256 digest becomes 64 lowercase characters,
            // matching GoodHash.
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        public static string HashFile(string path) {
            // The sharing flags allow hashing a file that another process holds open for writing
            // or deletion. The 1 MiB buffer and sequential-scan hint suit one pass over large
            // files.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1048576, FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// key is an RSA XML string that must include the private part. PersistKeyInCsp = false
        /// keeps the imported key out of the machine's key containers. The payload is
        /// base64-encoded, so the signed bytes come back unchanged when the envelope is parsed.
        /// </summary>
        public static byte[] Sign(Release r, string key) {
            byte[] data = Bytes(r);
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                return Bytes(new Envelope {
                    payload = Convert.ToBase64String(data),
                    signature = Convert.ToBase64String(rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256")))
                });
            }
        }

        /// <summary>
        /// The signature is checked on the raw payload bytes before they are parsed, so metadata
        /// checks only ever see signed content. Any CryptographicException propagates unchanged,
        /// including a bad signature or a bad key. Every other failure, including base64 and JSON
        /// errors and the InvalidDataExceptions thrown here, is rewrapped as "Invalid update
        /// manifest." with the cause as its inner exception.
        /// </summary>
        public static Release Verify(byte[] envelope, string key) {
            try {
                Envelope e = Parse<Envelope>(envelope);
                byte[] data = Convert.FromBase64String(e.payload);
                byte[] sig = Convert.FromBase64String(e.signature);
                using (var rsa = new RSACryptoServiceProvider()) {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(key);
                    if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new CryptographicException("Update signature is invalid.");
                }
                Release r = Parse<Release>(data);
                Version v, min;
                // A release must list between 1 and 50000 files.
                if (r.schema != 1 || r.sequence < 1 || !Version.TryParse(r.version, out v) ||
                        !Version.TryParse(r.minLauncherVersion, out min) || r.files == null ||
                        r.files.Count == 0 || r.files.Count > 50000) throw new InvalidDataException("Invalid release metadata.");
                // Case-insensitive, so "Data/A.pak" and "data/a.pak" count as a duplicate.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ClientFile f in r.files) {
                    // managed = true also rejects entries aimed at .gallavia, mark, upload,
                    // screenshot or the protected settings files.
                    Safety.Validate(f.path, true);
                    if (!names.Add(f.path) || !GoodHash(f.sha256) || f.size < 0 ||
                            f.size > 64L * 1024 * 1024 * 1024) throw new InvalidDataException("Invalid file metadata.");
                }
                if (!names.Contains("Metin2Distribute.exe")) throw new InvalidDataException("Client executable is missing from release.");
                // The bundle is optional. Its file list uses its own duplicate set and has no size
                // cap, so its names may repeat release entries.
                if (r.bundle != null) {
                    if (!GoodHash(r.bundle.sha256) || r.bundle.size < 0) throw new InvalidDataException("Invalid base bundle.");
                    if (r.bundle.files != null) {
                        var bundleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ClientFile f in r.bundle.files) {
                            Safety.Validate(f.path, true);
                            if (!bundleNames.Add(f.path) || !GoodHash(f.sha256) || f.size < 0) throw new InvalidDataException("Invalid base file metadata.");
                        }
                    }
                }
                return r;
            }
            catch (CryptographicException) { throw; }
            catch (Exception e) { throw new InvalidDataException("Invalid update manifest.", e); }
        }

        /// <summary>
        /// Uppercase hex is rejected, so producers must emit lowercase digests.
        /// </summary>
        public static bool GoodHash(string s) { return s != null && Regex.IsMatch(s, "^[a-f0-9]{64}$"); }
    }

    public static class Safety {
        // Root-relative paths are normalized with Path semantics after validation,
        // every existing ancestor (including the root) is checked for ReparsePoint
        // links, and cleanup wipes only under .gallavia.
        public static void Validate(string p, bool managed) {
            // Separators must be '/'. A backslash, a leading slash, control characters or
            // Windows-invalid characters all fail. Rejecting ':' also blocks drive letters and
            // stream names.
            if (string.IsNullOrWhiteSpace(p) || p.Length > 220 || p.Contains("\\") || p.StartsWith("/") ||
                    p.Any(c => c < 32 || "<>:\"|?*".Contains(c))) throw new InvalidDataException("Unsafe update path.");
            foreach (string part in p.Split('/')) {
                // Rejects empty segments (from "a//b" or a trailing slash), dot segments, and
                // trailing dots or spaces, which Windows strips. It also rejects device names even
                // with an extension, e.g. "nul.txt" or "COM1.log".
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") ||
                        Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Unsafe update path.");
            }
            // The protected names are matched against the whole path: "locale.cfg" is blocked, but
            // "data/locale.cfg" is not.
            string first = p.Split('/')[0];
            if (managed && (first.Equals(".gallavia", StringComparison.OrdinalIgnoreCase) ||
                    new[] { "mark", "upload", "screenshot" }.Contains(first, StringComparer.OrdinalIgnoreCase) ||
                    Protected.Contains(p, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidDataException("Update targets personal settings.");
        }

        public static string Child(string root, string relative, bool managed = true) {
            Validate(relative, managed);
            // Trimming makes "C:\Game\" and "C:\Game" the same root for the prefix test below.
            root = Path.GetFullPath(root).TrimEnd('\\', '/');
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // Appending the separator stops a root of "C:\Game" from matching "C:\Game2\x". The
            // root itself can never be returned.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path escapes client directory.");
            string cursor = full;
            // Walks from the target up to and including the root, testing each existing item for a
            // reparse point. Components that do not exist yet are skipped.
            while (cursor != null && cursor.Length >= root.Length) {
                if ((Directory.Exists(cursor) || File.Exists(cursor)) &&
                        (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Symbolic links are not supported in the installation path.");
                if (cursor.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
                cursor = Path.GetDirectoryName(cursor);
            }
            return full;
        }

        // Uniquely named temporary + ReplaceFile/Move: readers observe either the
        // complete old file or the complete new file, never a prefix.
        public static void AtomicWrite(string path, byte[] data) {
            // The temporary file sits beside the target, so the final rename stays on one volume.
            // The GUID keeps concurrent writers from sharing a temporary name.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, data);
            // A null backup name means the old content is not kept.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        public static void DeleteTree(string root, string path) {
            // The trailing separator requires the path to lie strictly inside .gallavia, so the
            // folder itself cannot be removed.
            string managed = Path.GetFullPath(Path.Combine(root, ".gallavia")) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(managed, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unsafe cleanup path.");
            if (!Directory.Exists(path)) return;
            foreach (string f in Directory.GetFiles(path)) {
                // Aborts instead of following links. Anything deleted before the throw stays
                // deleted.
                if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe cleanup link.");
                File.Delete(f);
            }
            foreach (string d in Directory.GetDirectories(path)) {
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe cleanup link.");
                DeleteTree(root, d);
            }
            // A non-recursive delete, which succeeds once the children above are removed.
            Directory.Delete(path);
        }

        /// <summary>
        /// Compared case-insensitively against the whole relative path.
        /// </summary>
        private static readonly string[] Protected = { "locale.cfg", "metin2.cfg", "mouse.cfg", "channel.inf" };
    }

    public sealed class InstallLock : IDisposable {
        private Mutex mutex;
        private bool owned;

        public InstallLock(string root) {
            // The name hashes the upper-cased full root, so different letter cases of one path
            // share a lock.
            mutex = new Mutex(false, @"Global\Gallavia.ClientUpdate." + Data.Sha(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())));
            // WaitOne(0) returns immediately instead of blocking. An abandoned mutex, left by a
            // holder that exited without releasing, still grants ownership.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) { mutex.Dispose(); mutex = null; throw new IOException("Another Gallavia updater is working with this client."); }
        }

        public void Dispose() {
            if (mutex != null) {
                // A Mutex must be released on the thread that acquired it. Nulling the field makes
                // repeated Dispose calls harmless.
                if (owned) mutex.ReleaseMutex();
                mutex.Dispose(); mutex = null;
            }
        }
    }
}
