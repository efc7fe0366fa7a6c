/*
 * Installs signed, hash-checked updates to a short allow-list of files inside a game folder, with
 * a journal so that an interrupted install is either rolled back or finished. Transport downloads
 * the RSA-signed manifest and its blobs into a randomly named staging folder, checks them and
 * writes a pending pointer. ApplyPending then passes that folder to Engine.Apply. Apply first runs
 * Recover, then copies old and new bytes into a transaction folder, writes the journal, replaces
 * the targets, marks the journal committed and stores the manifest as the installed receipt. Every
 * path goes through Safe.Under and every state file is written with Safe.Atomic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Norneren.NextUpdate
{
    /// <summary>
    /// Fixed settings that every check compares against: identity strings, the RSA public key as
    /// XML, the update origin, and tables that map relative paths to lowercase SHA-256 hex.
    /// </summary>
    public sealed class Policy
    {
        /// <summary>
        /// Must equal the manifest's distribution and forms part of the origin path and the version
        /// metadata; the value "root-max" also selects the other partner and product strings.
        /// </summary>
        public string Distribution;
        public string Channel;
        public string BuildId;
        public string PublicKey;
        public string Origin;
        public string ClientVersion;
        /// <summary>
        /// Lowest build the installation counts as; CurrentBuild never reports less, fresh
        /// manifests below it are rejected, and committed journals below it can be retired.
        /// </summary>
        public int BaselineBuild;
        /// <summary>
        /// A manifest whose minUpdaterVersion is above this number is rejected.
        /// </summary>
        public int UpdaterVersion = 1;
        /// <summary>
        /// Files that must keep these exact hashes before and after an update; a manifest may not
        /// name any of them as a target.
        /// </summary>
        public Dictionary<string, string> Core = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hashes of a freshly installed layout; when every one matches, Recover marks an older
        /// committed journal as retired instead of checking it.
        /// </summary>
        public Dictionary<string, string> BaselineManaged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The only paths a manifest may list; of these, only the version JSON may be created when
        /// it is absent.
        /// </summary>
        public HashSet<string> Allowed = new HashSet<string>(new[] { "cstrike/cl_dlls/GameUI.dll", "norneren/update-version.json" }, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One manifest entry; blob must be sha256 plus ".bin", previousSha256 lists the hashes the
    /// current target may have, and create allows the target to be missing.
    /// </summary>
    public sealed class ReleaseFile
    {
        public string path;
        public string blob;
        public string sha256;
        public string[] previousSha256;
        public long size;
        public bool create;
    }

    /// <summary>
    /// Signed release descriptor; ReadManifest requires schema 1, one to eight files and a validity
    /// window of at most 90 days.
    /// </summary>
    public sealed class Manifest
    {
        public int schema;
        public int build;
        public int minUpdaterVersion;
        public string product;
        public string distribution;
        public string channel;
        public string buildId;
        public string version;
        public string issuedAt;
        public string expiresAt;
        public ReleaseFile[] files;
    }

    /// <summary>
    /// One journaled target; oldHash stays null when existed is false.
    /// </summary>
    public sealed class JournalFile
    {
        public string path;
        public string oldHash;
        public string newHash;
        public bool existed;
    }

    /// <summary>
    /// Journal state; once rolledBack or retiredByInstaller is set, Recover only validates it and
    /// returns.
    /// </summary>
    public sealed class Journal
    {
        public string id;
        public int build;
        public bool committed;
        public bool rolledBack;
        public bool retiredByInstaller;
        public JournalFile[] files;
    }

    /// <summary>
    /// Keeps the exact signed bytes and signature text so they can be copied into the transaction
    /// and receipt unchanged.
    /// </summary>
    public sealed class Verified
    {
        public Manifest Manifest;
        public byte[] Bytes;
        public string Signature;
        public string Directory;
    }

    public static class Safe
    {
        /// <summary>
        /// Caps input at 262144 characters and nesting at 24 levels for every JSON read and write
        /// here.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 24 };
        public static string Hash(byte[] value)
        {
            // Produces 64 lowercase hex characters with no separators, the same form that
            // Hex(value, 64) accepts.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
        }

        public static string HashFile(string p)
        {
            using (FileStream input = File.OpenRead(p)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// \A and \z anchor the whole string and only lowercase letters are allowed, so an
        /// uppercase hash is rejected.
        /// </summary>
        public static bool Hex(string s, int length)
        {
            return s != null && Regex.IsMatch(s, "\\A[a-f0-9]{" + length + "}\\z");
        }

        /// <summary>
        /// 16 random bytes become 32 lowercase hex characters, the form checked by Hex(id, 32) on
        /// journal ids and staging names.
        /// </summary>
        public static string RandomId()
        {
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Maps a slash-separated relative path to a full path under root; it rejects backslashes,
        /// rooted paths, empty, "." or ".." parts, trailing dots or spaces, invalid characters and
        /// reserved device names, so "a/../b" and "a\\b" both throw.
        /// </summary>
        public static string Under(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Length > 220 || relative.Contains('\\') || Path.IsPathRooted(relative)) throw new IOException("Unsafe update path");
            string[] parts = relative.Split('/');
            foreach (string part in parts)
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\\.)", RegexOptions.IgnoreCase)) throw new IOException("Unsafe update path");
            // The trailing separator is trimmed so the later prefix test uses root plus one
            // separator; for root "C:\Game", "C:\GameX\f" does not pass.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // Checks every ancestor of root up to the drive, where GetDirectoryName returns null
            // and ends the loop.
            for (string ancestor = full; !string.IsNullOrEmpty(ancestor); ancestor = Path.GetDirectoryName(ancestor)) CheckReparse(ancestor);
            string candidate = full;
            // Checks each component as it is built; parts that do not exist yet pass, because
            // CheckReparse tests only existing entries.
            foreach (string part in parts)
            {
                candidate = Path.Combine(candidate, part);
                CheckReparse(candidate);
            }
            if (!Path.GetFullPath(candidate).StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Update path escapes installation");
            return candidate;
        }

        private static void CheckReparse(string path)
        {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse path rejected");
        }

        /// <summary>
        /// Checks the length before allocating and loops over short reads; if the file shrinks
        /// while being read, the offset falls short and the read throws.
        /// </summary>
        public static byte[] ReadBounded(string path, int limit)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (input.Length > limit) throw new IOException("File exceeds limit");
                byte[] result = new byte[(int)input.Length];
                int offset = 0, read;
                while (offset < result.Length && (read = input.Read(result, offset, result.Length - offset)) > 0) offset += read;
                if (offset != result.Length) throw new IOException("Incomplete file");
                return result;
            }
        }

        /// <summary>
        /// The temporary file sits in the target's own folder, so Replace or Move stays on one
        /// volume; CreateNew fails if that random name already exists.
        /// </summary>
        public static void Atomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = Path.Combine(Path.GetDirectoryName(path), ".u-" + RandomId().Substring(0, 16));
            try
            {
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    // Flush(true) forces the bytes to disk before the swap, so the target never
                    // points at unwritten data.
                    output.Flush(true);
                }
                // File.Replace needs an existing destination, so a new file is moved into place
                // instead; the finally block removes the temporary file only when the swap did not
                // consume it.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public static void JsonAtomic(string path, object obj)
        {
            Atomic(path, Encoding.UTF8.GetBytes(Json.Serialize(obj)));
        }
    }

    public sealed class Engine
    {
        public readonly string Root;
        public readonly Policy Policy;
        private readonly Func<bool> running;
        private readonly Func<DateTime> now;
        /// <summary>
        /// The clock defaults to DateTime.UtcNow; ReadManifest compares manifest times against it.
        /// </summary>
        public Engine(string root, Policy policy, Func<bool> isRunning, Func<DateTime> clock = null) { Root = Path.GetFullPath(root); Policy = policy; running = isRunning; now = clock ?? (() => DateTime.UtcNow); }
        /// <summary>
        /// All updater state lives under ".norneren-next-updater/" in root and is checked by
        /// Safe.Under.
        /// </summary>
        public string State(string relative) { return Safe.Under(Root, ".norneren-next-updater/" + relative); }
        /// <summary>
        /// Reads release.json (at most 16384 bytes), requires its buildId to equal Policy.BuildId
        /// and its partner and product to match the distribution, then checks the core hashes.
        /// </summary>
        public void VerifyInstallation()
        {
            Dictionary<string, object> release = Safe.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Safe.ReadBounded(Safe.Under(Root, "norneren/release.json"), 16384)));
            object o;
            if (release == null || !release.TryGetValue("buildId", out o) || !string.Equals(o as string, Policy.BuildId, StringComparison.Ordinal)) throw new IOException("Installation build identity differs");
            object partner, product;
            release.TryGetValue("partner", out partner);
            release.TryGetValue("product", out product);
            string expectedPartner = Policy.Distribution == "root-max" ? "root-max" : "norneren-main";
            string expectedProduct = Policy.Distribution == "root-max" ? "NORNEREN NextClient ROOT-MAX" : "NORNEREN NextClient";
            if (!string.Equals(partner as string, expectedPartner, StringComparison.Ordinal) || !string.Equals(product as string, expectedProduct, StringComparison.Ordinal)) throw new IOException("Installation partner identity differs");
            VerifyCore();
        }
        /// <summary>
        /// A missing core file counts as changed, as does any hash difference.
        /// </summary>
        public void VerifyCore()
        {
            foreach (KeyValuePair<string, string> p in Policy.Core)
            {
                string f = Safe.Under(Root, p.Key);
                if (!File.Exists(f) || Safe.HashFile(f) != p.Value) throw new IOException("Immutable game file changed: " + p.Key);
            }
        }

        /// <summary>
        /// fresh is true for a newly fetched package; when it is false (transaction or receipt
        /// rereads), the baseline and clock checks are skipped, so a stored receipt still loads
        /// after it expires.
        /// </summary>
        public Verified ReadManifest(string directory, bool fresh)
        {
            byte[] bytes = Safe.ReadBounded(Safe.Under(directory, "manifest.json"), 131072);
            string sig = Encoding.ASCII.GetString(Safe.ReadBounded(Safe.Under(directory, "manifest.sig"), 2048)).Trim();
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The signature is checked over the raw bytes before any parsing, and
                // PersistKeyInCsp false keeps the imported key out of the key store.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(Policy.PublicKey);
                // A key smaller than 3072 bits is rejected even when the signature is valid.
                if (rsa.KeySize < 3072 || !rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig))) throw new IOException("Invalid update signature");
            }
            // UTF8Encoding with throwOnInvalid set rejects malformed UTF-8 instead of replacing
            // it.
            Manifest manifest = Safe.Json.Deserialize<Manifest>(new UTF8Encoding(false, true).GetString(bytes));
            if (manifest == null || manifest.schema != 1 || manifest.product != "NORNEREN NextClient" || manifest.distribution != Policy.Distribution || manifest.channel != Policy.Channel || manifest.buildId != Policy.BuildId || manifest.build < 1 || (fresh && manifest.build < Policy.BaselineBuild) || manifest.minUpdaterVersion < 1 || manifest.minUpdaterVersion > Policy.UpdaterVersion || string.IsNullOrWhiteSpace(manifest.version) || manifest.version.Length > 64 || manifest.files == null || manifest.files.Length < 1 || manifest.files.Length > 8) throw new IOException("Update identity or schema rejected");
            DateTime issued, expires;
            // With RoundtripKind, only strings ending in "Z" parse with kind Utc, so offsets or
            // zone-free times fail; expiry must come after issue and at most 90 days later.
            if (!DateTime.TryParse(manifest.issuedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out issued) || !DateTime.TryParse(manifest.expiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out expires) || issued.Kind != DateTimeKind.Utc || expires.Kind != DateTimeKind.Utc || expires <= issued || expires - issued > TimeSpan.FromDays(90)) throw new IOException("Invalid update validity interval");
            // Allows five minutes of clock skew for the issue time; a manifest whose expiry has
            // passed is refused.
            if (fresh && (issued > now().AddMinutes(5) || expires <= now())) throw new IOException("Update is expired or future-dated");
            long total = 0; HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase), blobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseFile f in manifest.files)
            {
                // Each entry must name an allowed non-core path and a unique blob, use lowercase
                // hashes, stay within 64 MiB, and list at most 32 previous hashes.
                if (f == null || !Policy.Allowed.Contains(f.path) || Policy.Core.ContainsKey(f.path) || !paths.Add(f.path) || !Safe.Hex(f.sha256, 64) || f.blob != f.sha256 + ".bin" || !blobs.Add(f.blob) || f.size < 0 || f.size > 64L * 1024 * 1024 || f.previousSha256 == null || f.previousSha256.Length > 32 || f.previousSha256.Any(h => !Safe.Hex(h, 64))) throw new IOException("Unsafe update file descriptor");
                if (f.create && f.path != "norneren/update-version.json") throw new IOException("Cannot create executable update targets");
                // Called only to throw if the target path is unsafe.
                Safe.Under(Root, f.path);
                total += f.size;
                // With at most eight files, the running total caps the whole update at 128 MiB.
                if (total > 128L * 1024 * 1024) throw new IOException("Update exceeds total size");
            }
            if (!paths.Contains("norneren/update-version.json")) throw new IOException("Missing signed version metadata");
            return new Verified { Manifest = manifest, Bytes = bytes, Signature = sig, Directory = directory };
        }

        /// <summary>
        /// Example: with baseline 10, a receipt at build 12 gives 12 and a receipt at build 8 gives
        /// 10; with no receipt the result is 10.
        /// </summary>
        public int CurrentBuild()
        {
            if (!File.Exists(State("installed/manifest.json"))) return Policy.BaselineBuild;
            return Math.Max(Policy.BaselineBuild, ReadManifest(State("installed"), false).Manifest.build);
        }

        /// <summary>
        /// Checks each staged blob's size and hash, then checks that the version blob is
        /// byte-exact.
        /// </summary>
        public void VerifyPayload(Verified package)
        {
            foreach (ReleaseFile file in package.Manifest.files)
            {
                string path = Safe.Under(package.Directory, file.blob);
                if (!File.Exists(path) || new FileInfo(path).Length != file.size || Safe.HashFile(path) != file.sha256) throw new IOException("Update payload hash mismatch");
            }
            ReleaseFile metadata = package.Manifest.files.Single(f => f.path == "norneren/update-version.json");
            // For build 12 and distribution "root-max", the blob must be exactly
            // {"schema":1,"build":12,"distribution":"root-max"}.
            if (Encoding.UTF8.GetString(Safe.ReadBounded(Safe.Under(package.Directory, metadata.blob), 1024)) != VersionMetadata(package.Manifest.build, Policy.Distribution)) throw new IOException("Signed version metadata mismatch");
        }

        public static string VersionMetadata(int build, string distribution)
        {
            return "{\"schema\":1,\"build\":" + build + ",\"distribution\":\"" + distribution + "\"}";
        }

        /// <summary>
        /// Called before recovery and before each file write, so a running game stops the work
        /// between files.
        /// </summary>
        private void Guard() { if (running()) throw new IOException("Game is running; update postponed"); }
        /// <summary>
        /// Rereads and verifies the transaction manifest and writes the signature before the JSON,
        /// because CurrentBuild looks only at whether manifest.json exists.
        /// </summary>
        private void Receipt(string transaction) { Verified m = ReadManifest(transaction, false); Safe.Atomic(State("installed/manifest.sig"), Encoding.ASCII.GetBytes(m.Signature)); Safe.Atomic(State("installed/manifest.json"), m.Bytes); }
        /// <summary>
        /// Order matters: earlier journals are recovered and the installation is checked before the
        /// package is trusted; if any step after the journal write fails, the catch runs Recover
        /// and rethrows.
        /// </summary>
        public void Apply(string packageDir)
        {
            Guard(); Recover(); VerifyInstallation();
            Verified package = ReadManifest(packageDir, true);
            // An equal build is rejected as well, so replaying the installed release fails.
            if (package.Manifest.build <= CurrentBuild()) throw new IOException("Update downgrade or replay rejected");
            VerifyPayload(package);
            var targets = new List<JournalFile>();
            foreach (ReleaseFile file in package.Manifest.files)
            {
                string target = Safe.Under(Root, file.path); bool existed = File.Exists(target); string hash = existed ? Safe.HashFile(target) : null;
                // An existing target must hold one of the listed previous hashes; an absent target
                // is allowed only when create is set.
                if (existed ? !file.previousSha256.Contains(hash) : !file.create) throw new IOException("Managed file differs from known previous release: " + file.path);
                targets.Add(new JournalFile { path = file.path, oldHash = hash, newHash = file.sha256, existed = existed });
            }
            string id = Safe.RandomId(); string transaction = State("transactions/" + id);
            Directory.CreateDirectory(transaction);
            Safe.Atomic(Safe.Under(transaction, "manifest.json"), package.Bytes);
            Safe.Atomic(Safe.Under(transaction, "manifest.sig"), Encoding.ASCII.GetBytes(package.Signature));
            // targets was built in manifest order, so index i names the same file in targets, in
            // files, and in the i.old and i.new copies.
            for (int i = 0; i < targets.Count; i++)
            {
                string target = Safe.Under(Root, targets[i].path);
                // overwrite is false, so a leftover copy with the same name makes this throw.
                if (targets[i].existed) File.Copy(target, Safe.Under(transaction, i + ".old"), false);
                File.Copy(Safe.Under(package.Directory, package.Manifest.files[i].blob), Safe.Under(transaction, i + ".new"), false);
                // Both copies are hashed again, so a copy that differs from the checked source
                // stops the update before the journal exists.
                if (Safe.HashFile(Safe.Under(transaction, i + ".new")) != targets[i].newHash || (targets[i].existed && Safe.HashFile(Safe.Under(transaction, i + ".old")) != targets[i].oldHash)) throw new IOException("Transaction copy changed");
            }
            Journal journal = new Journal { id = id, build = package.Manifest.build, files = targets.ToArray() };
            // The journal is written before any managed file changes, so a crash after this point
            // can be undone by Recover.
            Safe.JsonAtomic(State("journal.json"), journal);
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    Guard();
                    JournalFile target = targets[i]; string managed = Safe.Under(Root, target.path);
                    // The target is checked again right before its write to catch changes made
                    // after the first scan.
                    if (File.Exists(managed) != target.existed || (target.existed && Safe.HashFile(managed) != target.oldHash)) throw new IOException("Managed file changed during update");
                    // The staged bytes are read once, hashed in memory, and those same bytes are
                    // written.
                    byte[] newBytes = Safe.ReadBounded(Safe.Under(transaction, i + ".new"), 64 * 1024 * 1024);
                    if (Safe.Hash(newBytes) != target.newHash) throw new IOException("Staged transaction changed");
                    Safe.Atomic(managed, newBytes);
                }
                // After all writes, the core files and every target are checked again before the
                // commit flag is set.
                VerifyCore();
                foreach (JournalFile target in targets) if (!File.Exists(Safe.Under(Root, target.path)) || Safe.HashFile(Safe.Under(Root, target.path)) != target.newHash) throw new IOException("Managed file changed before commit");
                // If Receipt fails after committed is saved, the catch's Recover sees a committed
                // journal and retries Receipt.
                journal.committed = true; Safe.JsonAtomic(State("journal.json"), journal); Receipt(transaction);
            }
            catch { Recover(); throw; }
        }
        /// <summary>
        /// Validates the journal against the signed transaction manifest, then finishes a committed
        /// journal or restores the old files of an uncommitted one.
        /// </summary>
        public void Recover()
        {
            Guard();
            if (!File.Exists(State("journal.json"))) return;
            Journal journal = Safe.Json.Deserialize<Journal>(Encoding.UTF8.GetString(Safe.ReadBounded(State("journal.json"), 131072)));
            // The 32-hex id limits the transaction path to one folder under transactions.
            if (journal == null || !Safe.Hex(journal.id, 32) || journal.files == null || journal.files.Length < 1 || journal.files.Length > 8) throw new IOException("Invalid recovery journal");
            string transaction = State("transactions/" + journal.id); Verified transactionManifest = ReadManifest(transaction, false);
            if (transactionManifest.Manifest.build != journal.build || transactionManifest.Manifest.files.Length != journal.files.Length) throw new IOException("Recovery manifest mismatch");
            for (int i = 0; i < journal.files.Length; i++)
            {
                JournalFile target = journal.files[i];
                ReleaseFile file = transactionManifest.Manifest.files[i];
                // Each entry must agree with the signed manifest at the same index, so the hashes
                // used for rollback come from the signed manifest.
                if (target.path != file.path || target.newHash != file.sha256 || (!target.existed && (target.oldHash != null || !file.create)) || (target.existed && (!Safe.Hex(target.oldHash, 64) || !file.previousSha256.Contains(target.oldHash)))) throw new IOException("Invalid recovery target");
            }
            if (journal.rolledBack || journal.retiredByInstaller) return;
            // A committed journal older than the baseline is retired when the whole baseline
            // layout is present, so files from a newer installer are not treated as tampering.
            if (journal.committed && journal.build < Policy.BaselineBuild && Policy.BaselineManaged.Count > 0 && Policy.BaselineManaged.All(p => File.Exists(Safe.Under(Root, p.Key)) && Safe.HashFile(Safe.Under(Root, p.Key)) == p.Value))
            {
                journal.retiredByInstaller = true;
                Safe.JsonAtomic(State("journal.json"), journal);
                return;
            }
            // A committed journal only needs its targets still at the new hashes; the receipt is
            // rewritten in case it was never saved.
            if (journal.committed)
            {
                foreach (JournalFile target in journal.files) if (!File.Exists(Safe.Under(Root, target.path)) || Safe.HashFile(Safe.Under(Root, target.path)) != target.newHash) throw new IOException("Committed update was modified");
                Receipt(transaction);
                return;
            }
            // This first pass writes nothing: each target must be at its old or new hash, and each
            // needed backup must exist with the right hash, or recovery stops with files
            // untouched.
            foreach (var step in journal.files.Select((f, i) => new { f, i }))
            {
                JournalFile target = step.f;
                string path = Safe.Under(Root, target.path);
                string current = File.Exists(path) ? Safe.HashFile(path) : null;
                if (current == target.oldHash) continue;
                if (current != target.newHash) throw new IOException("Recovery conflict; managed file changed externally");
                if (target.existed)
                {
                    string backup = Safe.Under(transaction, step.i + ".old");
                    if (!File.Exists(backup) || Safe.HashFile(backup) != target.oldHash) throw new IOException("Recovery backup hash mismatch");
                }
            }
            // Restores in reverse order and skips files already at the old hash, so running it
            // again after a partial restore is harmless; created files are deleted.
            for (int i = journal.files.Length - 1; i >= 0; i--)
            {
                Guard();
                JournalFile target = journal.files[i];
                string path = Safe.Under(Root, target.path);
                if ((File.Exists(path) ? Safe.HashFile(path) : null) == target.oldHash) continue;
                if (target.existed) Safe.Atomic(path, Safe.ReadBounded(Safe.Under(transaction, i + ".old"), 64 * 1024 * 1024));
                else File.Delete(path);
            }
            journal.rolledBack = true;
            Safe.JsonAtomic(State("journal.json"), journal);
        }
    }

    /// <summary>
    /// Fetches updates from one fixed HTTPS origin into staging and later applies the staged
    /// package through the engine.
    /// </summary>
    public sealed class Transport
    {
        /// <summary>
        /// Pointer saved in pending.json; directory holds only the staging folder name.
        /// </summary>
        public sealed class Pending { public string directory; public int build; }
        private readonly Engine engine;
        private readonly Uri origin;
        public Transport(Engine e)
        {
            engine = e; origin = new Uri(e.Policy.Origin);
            // Only the exact origin is accepted, and its path must end with a slash so that
            // relative names such as "manifest.json" resolve inside it.
            if (origin.Scheme != "https" || origin.Host != "updates.example" || origin.Port != 443 || origin.UserInfo != "" || origin.Query != "" || origin.Fragment != "" || origin.AbsolutePath != "/cs/updates/nextclient/" + e.Policy.Distribution + "/" + e.Policy.Channel + "/")
                throw new IOException("Untrusted update origin");
        }

        /// <summary>
        /// Only the two manifest files are fetched into memory; blobs stream to disk through
        /// Download.
        /// </summary>
        private byte[] Fetch(string name, int max, CancellationToken cancel)
        {
            if (name != "manifest.json" && name != "manifest.sig") throw new IOException("Unexpected update resource");
            using (MemoryStream memory = new MemoryStream()) { Download(new Uri(origin, name), memory, max, cancel); return memory.ToArray(); }
        }

        /// <summary>
        /// Redirects are off, each wait has 15 s, and a 180 s timer aborts the whole request; the
        /// process-wide protocol is set to TLS 1.2.
        /// </summary>
        private static void Download(Uri uri, Stream output, long max, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.UserAgent = "NORNEREN-NextClient-Updater/1"; request.AutomaticDecompression = DecompressionMethods.None;
            using (cancel.Register(request.Abort))
            using (Timer overall = new Timer(_ => request.Abort(), null, 180000, Timeout.Infinite))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // An unknown ContentLength (-1) passes here, so the running total below enforces
                // the limit.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > max) throw new IOException("Update response rejected");
                using (Stream input = response.GetResponseStream())
                {
                    byte[] buffer = new byte[32768]; long total = 0; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        total += read; if (total > max) throw new IOException("Update body exceeds limit");
                        output.Write(buffer, 0, read);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false, and removes the staging folder, when the server's build is not newer;
        /// pending.json is written only after every blob and the version metadata check out.
        /// </summary>
        public bool Stage(CancellationToken cancel)
        {
            engine.VerifyInstallation(); int current = engine.CurrentBuild(); string staging = engine.State("staging/" + Safe.RandomId()); Directory.CreateDirectory(staging); bool success = false;
            try
            {
                Safe.Atomic(Safe.Under(staging, "manifest.json"), Fetch("manifest.json", 131072, cancel)); Safe.Atomic(Safe.Under(staging, "manifest.sig"), Fetch("manifest.sig", 2048, cancel));
                Verified package = engine.ReadManifest(staging, true); if (package.Manifest.build <= current) return false;
                foreach (ReleaseFile file in package.Manifest.files)
                {
                    string local = Safe.Under(staging, file.blob);
                    bool done = false;
                    // Up to three attempts one second apart; FileMode.Create truncates a failed
                    // partial file, and cancellation or the third failure rethrows.
                    for (int attempt = 0; attempt < 3 && !done; attempt++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        try
                        {
                            using (FileStream output = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None)) { Download(new Uri(origin, file.blob), output, file.size, cancel); output.Flush(true); }
                            if (new FileInfo(local).Length != file.size || Safe.HashFile(local) != file.sha256) throw new IOException("Downloaded payload hash mismatch");
                            done = true;
                        }
                        catch { if (attempt == 2 || cancel.IsCancellationRequested) throw; cancel.WaitHandle.WaitOne(1000); }
                    }
                }
                engine.VerifyPayload(package);
                cancel.ThrowIfCancellationRequested();
                Safe.JsonAtomic(engine.State("pending.json"), new Pending { directory = Path.GetFileName(staging), build = package.Manifest.build });
                success = true; return true;
            }
            finally { if (!success) DeleteOwnedPackage(staging); }
        }

        /// <summary>
        /// Deletes only a folder that is exactly staging/&lt;32 hex&gt;; it quietly leaves the
        /// folder if it has subfolders or any file that is not a manifest file or a hash-named
        /// blob.
        /// </summary>
        private void DeleteOwnedPackage(string path)
        {
            string id = Path.GetFileName(path);
            if (!Safe.Hex(id, 32) || !string.Equals(path, engine.State("staging/" + id), StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe staging cleanup");
            if (!Directory.Exists(path) || Directory.GetDirectories(path).Length > 0) return;
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                if (name != "manifest.json" && name != "manifest.sig" && (!name.EndsWith(".bin") || !Safe.Hex(name.Substring(0, name.Length - 4), 64))) return;
                Safe.Under(path, name);
            }
            foreach (string file in files) File.Delete(file);
            Directory.Delete(path, false);
        }

        /// <summary>
        /// Rechecks the staged manifest with fresh set, so an expired or altered package throws; a
        /// package no newer than the install is discarded along with its pointer.
        /// </summary>
        public bool ApplyPending()
        {
            string pointer = engine.State("pending.json"); if (!File.Exists(pointer)) return false;
            Pending pending = Safe.Json.Deserialize<Pending>(Encoding.UTF8.GetString(Safe.ReadBounded(pointer, 4096)));
            if (pending == null || !Safe.Hex(pending.directory, 32)) throw new IOException("Invalid staged update pointer");
            string staging = engine.State("staging/" + pending.directory);
            Verified package = engine.ReadManifest(staging, true);
            if (package.Manifest.build != pending.build) throw new IOException("Staged update identity changed");
            if (pending.build <= engine.CurrentBuild()) { File.Delete(pointer); DeleteOwnedPackage(staging); return false; }
            engine.Apply(staging); File.Delete(pointer); DeleteOwnedPackage(staging); return true;
        }
    }

    public sealed class InstallEvent
    {
        public string mode;
        public string buildId;
        public string installId;
        public string clientVersion;
        public string eventId;
        public string downloadToken;
        public string completedAt;
    }
}
