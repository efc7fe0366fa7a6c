/*
 * Bootstraps a game client's updater: it parses the launch mode, takes a per-install mutex, builds
 * the policy, verifies the install, then either records an install receipt, verifies, stages an
 * update, applies a pending one, or launches the game. While the game runs, a background thread
 * retries the receipt and stages an update, and a pending update is applied after the game exits.
 * The install receipt works in two steps. Complete writes install-pending.json when the encrypted
 * profile allows it, and Retry posts that file and, once the server accepts it, swaps it for
 * install-recorded.json. Each outcome is written to a status file through Record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Norneren.NextUpdate
{
    public static class InstallReceipt
    {
        /// <summary>
        /// Returns true only when consent is shown. If the native profile is missing, the result is
        /// true only when the master profile is also missing. Otherwise the profile is decrypted
        /// for the current user and parsed as JSON, and its build must equal policy.BuildId or the
        /// distribution-based compat id. Then the mode, or the legacy "allowed" flag, decides the
        /// result. Any exception, including a failed decryption or bad JSON, gives false.
        /// </summary>
        public static bool Enabled(string root, Policy policy)
        {
            // Declared outside the try so the finally can zero the decrypted bytes even when
            // parsing throws.
            byte[] plain = null;
            try
            {
                string profile = Safe.Under(root, "norneren/native-gameplay-profile.bin");
                if (!File.Exists(profile)) return !File.Exists(Safe.Under(root, "norneren/master-profile.bin"));
                byte[] protectedBytes = Safe.ReadBounded(profile, 16384);
                // An empty profile counts as no consent, not as a missing profile.
                if (protectedBytes.Length == 0) return false;
                plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                // The strict UTF8Encoding throws on invalid bytes, and the catch turns that into
                // false.
                var info = Safe.Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(plain));
                object value;
                if (info == null || !info.TryGetValue("build", out value) || !(value is string)) return false;
                string compat = "norneren-nextclient-" + policy.Distribution + "-20261128-v1";
                if ((string)value != policy.BuildId && (string)value != compat) return false;
                bool enabled;
                object mode;
                if (info.TryGetValue("mode", out mode))
                {
                    // The "aggregate" mode returns at once, skipping the installId and token
                    // checks below.
                    if (mode as string == "aggregate") return true;
                    // Any other mode value, including a non-string, leaves enabled false.
                    enabled = mode as string == "detailed";
                }
                else
                {
                    // With no "mode" key, "allowed" must be a real boolean true; the string "true"
                    // fails.
                    object consent; enabled = info.TryGetValue("allowed", out consent) && consent is bool && (bool)consent;
                }
                if (!enabled) return false;
                object id, token;
                info.TryGetValue("installId", out id);
                info.TryGetValue("token", out token);
                // installId must pass Safe.Hex with 32. The token may be missing, null, empty, or
                // a string passing Safe.Hex with 64. A non-string token fails.
                return Safe.Hex(id as string, 32) && (token == null || (token is string && (string.IsNullOrEmpty((string)token) || Safe.Hex((string)token, 64))));
            }
            catch { return false; }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Public overload that drops the created flag; Retry uses it.
        /// </summary>
        public static string EnsureId(string root)
        {
            bool created;
            return EnsureId(root, out created);
        }

        /// <summary>
        /// Creates the id file only if it is absent. A random id goes into a uniquely named
        /// candidate opened with CreateNew, is flushed, and is then moved into place. The file is
        /// always read back and checked, so a corrupt id throws instead of being replaced.
        /// </summary>
        static string EnsureId(string root, out bool created)
        {
            created = false;
            string path = Safe.Under(root, "norneren/install-id.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                string candidate = path + ".new-" + Safe.RandomId();
                try
                {
                    try
                    {
                        byte[] identity = Encoding.ASCII.GetBytes(Safe.RandomId());
                        using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            stream.Write(identity, 0, identity.Length);
                            // Flush(true) pushes the bytes to disk before the rename, so the final
                            // name never points to an unwritten file after a crash.
                            stream.Flush(true);
                        }
                        File.Move(candidate, path);
                        created = true;
                    }
                    catch (IOException)
                    {
                        // The error is swallowed only when another writer created the file first;
                        // created then stays false and that writer's id is used.
                        if (!File.Exists(path)) throw;
                    }
                }
                finally { if (File.Exists(candidate)) File.Delete(candidate); }
            }
            // Read through Safe.ReadBounded with limit 32, then checked with Safe.Hex.
            string value = Encoding.ASCII.GetString(Safe.ReadBounded(path, 32));
            if (!Safe.Hex(value, 32)) throw new IOException("Invalid installation identity");
            return value;
        }

        /// <summary>
        /// Checks a stored event against the current policy and install id and throws IOException
        /// on any mismatch. A receipt from another build or id therefore makes Complete or Retry
        /// throw instead of overwriting it.
        /// </summary>
        static InstallEvent Read(string path, Policy policy, string id)
        {
            var parsed = Safe.Json.Deserialize<InstallEvent>(Encoding.UTF8.GetString(Safe.ReadBounded(path, 4096)));
            if (parsed == null || parsed.mode != "aggregate-v2" || parsed.buildId != policy.BuildId || parsed.installId != id ||
                !Safe.Hex(parsed.eventId, 32) || String.IsNullOrEmpty(parsed.clientVersion) || parsed.clientVersion.Length > 64)
                throw new IOException("Invalid install receipt identity");
            // A download token is allowed only for the "main" distribution, and completedAt must
            // then parse as exact UTC seconds with a trailing Z. completedAt without a token is
            // rejected.
            if (parsed.downloadToken != null)
            {
                DateTime completed;
                if (policy.Distribution != "main" || !Safe.Hex(parsed.downloadToken, 64) || parsed.completedAt == null ||
                    !DateTime.TryParseExact(
                        parsed.completedAt,
                        "yyyy-MM-dd'T'HH:mm:ss'Z'",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out completed))
                    throw new IOException("Invalid installation attribution");
            }
            else if (parsed.completedAt != null) throw new IOException("Unexpected installation attribution time");
            return parsed;
        }

        /// <summary>
        /// Builds the JSON shape used both on disk and on the wire. downloadToken and completedAt
        /// are added together or not at all, which matches the rule in Read.
        /// </summary>
        static Dictionary<string, object> Wire(InstallEvent value)
        {
            var result = new Dictionary<string, object>
            {
                { "mode", value.mode },
                { "buildId", value.buildId },
                { "installId", value.installId },
                { "clientVersion", value.clientVersion },
                { "eventId", value.eventId }
            };
            if (value.downloadToken != null)
            {
                result.Add("downloadToken", value.downloadToken);
                result.Add("completedAt", value.completedAt);
            }
            return result;
        }

        /// <summary>
        /// Does nothing unless Enabled. An existing recorded or pending receipt is only checked,
        /// never rewritten. Otherwise a new event gets a random eventId and is saved as pending for
        /// Retry to send.
        /// </summary>
        public static void Complete(string root, Policy policy, string downloadToken = null)
        {
            if (!Enabled(root, policy)) return; string pending = Safe.Under(root, "norneren/install-pending.json"); string recorded = Safe.Under(root, "norneren/install-recorded.json");
            // Must be worked out before EnsureId, because EnsureId creates install-id.bin.
            bool freshInstall = !File.Exists(Safe.Under(root, "norneren/install-id.bin")) && !File.Exists(pending) && !File.Exists(recorded);
            bool created; string id = EnsureId(root, out created);
            // Recorded is checked before pending, so if a crash leaves both files, the install
            // counts as already reported.
            if (File.Exists(recorded)) { Read(recorded, policy, id); return; }
            if (File.Exists(pending)) { Read(pending, policy, id); return; }
            var value = new InstallEvent { mode = "aggregate-v2", buildId = policy.BuildId, installId = id, clientVersion = policy.ClientVersion, eventId = Safe.RandomId() };
            // Attribution needs all four conditions. For example, a second run with
            // --download-token finds install-id.bin present, so freshInstall is false and the
            // token is dropped.
            if (freshInstall && created && policy.Distribution == "main" && Safe.Hex(downloadToken, 64)) { value.downloadToken = downloadToken; value.completedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
            Safe.JsonAtomic(pending, Wire(value));
        }

        /// <summary>
        /// Returns false when consent is off or nothing is pending. Otherwise it posts the pending
        /// event and returns true only after an acknowledgement. Any failure throws and leaves the
        /// pending file in place for a later attempt.
        /// </summary>
        public static bool Retry(string root, Policy policy, CancellationToken cancel)
        {
            if (!Enabled(root, policy)) return false; string pending = Safe.Under(root, "norneren/install-pending.json"); if (!File.Exists(pending)) return false;
            string id = EnsureId(root); InstallEvent value = Read(pending, policy, id); byte[] body = Encoding.UTF8.GetBytes(Safe.Json.Serialize(Wire(value)));
            // SecurityProtocol is a process-wide static, so this also affects any later request in
            // the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; string endpoint = "https://updates.example/cs/master-next/aggregate/install"; var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST"; request.Headers["Origin"] = "https://updates.example";
            request.ContentType = "application/json"; request.AllowAutoRedirect = false; request.Timeout = 2000; request.ReadWriteTimeout = 2000; request.ContentLength = body.Length; request.UserAgent = "NORNEREN-NextClient-Installer/1";
            // Aborting on cancel, or on the 2500 ms timer, makes the blocking stream and response
            // calls throw.
            using (cancel.Register(request.Abort))
            using (var timer = new Timer(_ => request.Abort(), null, 2500, Timeout.Infinite))
            {
                using (var output = request.GetRequestStream()) { output.Write(body, 0, body.Length); }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 and 201 are accepted; GetResponse already throws on error statuses.
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created) throw new IOException("Install receipt rejected");
                    using (var stream = response.GetResponseStream())
                    using (var output = new MemoryStream())
                    {
                        var data = new byte[512]; int read;
                        while ((read = stream.Read(data, 0, data.Length)) > 0)
                        {
                            // Checked before writing. For example, 3800 bytes already read plus
                            // 512 more is 4312, which is over 4096 and throws.
                            if (output.Length + read > 4096) throw new IOException("Install receipt response too large"); output.Write(data, 0, read);
                        }
                        var ackValue = Safe.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(output.ToArray()));
                        // The body must be a JSON object whose "accepted" value is boolean true.
                        object accepted; if (ackValue == null || !ackValue.TryGetValue("accepted", out accepted) || !(accepted is bool) || !(bool)accepted) throw new IOException("Missing install acknowledgement");
                    }
                }
            }
            // Recorded is written before pending is deleted, so a crash in between leaves both
            // files, and Complete then treats the receipt as recorded.
            Safe.JsonAtomic(Safe.Under(root, "norneren/install-recorded.json"), Wire(value));
            File.Delete(pending);
            return true;
        }
    }

    public static class InstallArguments
    {
        /// <summary>
        /// Accepts no arguments (mode "play"), exactly one of four single keywords, or
        /// "--install-complete --no-launch" optionally followed by "--download-token" and a value
        /// passing Safe.Hex with 64. Any other shape returns false, and Main then exits with 2.
        /// </summary>
        public static bool Parse(string[] args, out string mode, out string downloadToken)
        {
            mode = null;
            downloadToken = null;
            if (args == null) return false;
            if (args.Length == 0) { mode = "play"; return true; }
            if (args.Length == 1 && (args[0] == "play" || args[0] == "--stage-only" || args[0] == "--apply-pending" || args[0] == "--verify")) { mode = args[0]; return true; }
            if (!((args.Length == 2 || args.Length == 4) && args[0] == "--install-complete" && args[1] == "--no-launch")) return false;
            if (args.Length == 4)
            {
                if (args[2] != "--download-token" || !Safe.Hex(args[3], 64)) return false;
                downloadToken = args[3];
            }
            mode = "--install-complete --no-launch";
            return true;
        }
    }

    static class Bootstrap
    {
        /// <summary>
        /// Trimmed so the mutex hash and the exe paths built in Running do not depend on a trailing
        /// separator.
        /// </summary>
        static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>
        /// Looks for a cstrike or hl process whose main module is that exe under Root. A process
        /// whose module can't be read is treated as running, so updates are held back.
        /// </summary>
        static bool Running()
        {
            foreach (string name in new[] { "cstrike", "hl" })
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
                    using (process)
                        try
                        {
                            if (String.Equals(process.MainModule.FileName, Path.Combine(Root, name + ".exe"), StringComparison.OrdinalIgnoreCase)) return true;
                        }
                        catch { return true; }
            return false;
        }

        /// <summary>
        /// Writes the state, an ISO-8601 UTC timestamp, and the exception type and message. It
        /// swallows its own failures so that a status write never changes the exit path.
        /// </summary>
        static void Record(string state, Exception error = null)
        {
            try { Safe.JsonAtomic(Safe.Under(Root, ".norneren-next-updater/status.json"), new { state, updated = DateTime.UtcNow.ToString("o"), error = error == null ? null : error.GetType().Name + ": " + error.Message }); }
            catch { }
        }

        /// <summary>
        /// After the grace sleep, it polls every 300 ms until no matching cstrike or hl process
        /// under Root remains.
        /// </summary>
        static void WaitForGameClosure(System.Diagnostics.Process started)
        {
            started.WaitForExit();
            // Launchers may hand off a few hundred milliseconds after the process we started exits.
            // Give the handoff a short grace period before reporting closure.
            Thread.Sleep(750);
            while (Running()) Thread.Sleep(300);
        }

        /// <summary>
        /// Exit codes are 0 for success, 1 for failure or a postponed --apply-pending, 2 for bad
        /// arguments, and 3 when busy or the game is running.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string mode, downloadToken;
            if (!InstallArguments.Parse(args, out mode, out downloadToken)) return 2;
            // The name is session-local ("Local\"), and the hash of the lower-cased root keeps
            // separate installs apart while paths that differ only in case share one mutex.
            string identity = "Local\\NORNEREN-NextUpdate-" + Safe.Hash(Encoding.UTF8.GetBytes(Root.ToLowerInvariant())).Substring(0, 24);
            using (var single = new Mutex(false, identity))
            {
                bool owns = false;
                try
                {
                    // The non-blocking wait fails at once if another updater holds the mutex; an
                    // abandoned mutex still counts as acquired.
                    try { owns = single.WaitOne(0); }
                    catch (AbandonedMutexException) { owns = true; }
                    if (!owns) { Record("busy"); return 3; }
                    Policy policy = BuildPolicy.Create();
                    var engine = new Engine(Root, policy, () => Running(), null);
                    var transport = new Transport(engine);
                    // Runs before every mode; if it throws, the outer catch records "failed" and
                    // returns 1.
                    engine.VerifyInstallation();
                    // Complete failing returns 1 through the outer catch, but a failed Retry only
                    // records its status; the pending receipt is retried by the play-mode worker.
                    if (mode == "--install-complete --no-launch") { InstallReceipt.Complete(Root, policy, downloadToken); try { InstallReceipt.Retry(Root, policy, CancellationToken.None); } catch (Exception error) { Record("install-receipt-pending", error); } return 0; }
                    if (mode == "--verify") { Record("verified"); return 0; }
                    // Only --verify and install completion skip this check; the remaining modes
                    // refuse to touch files while the game is running.
                    if (Running()) { Record("game-already-running"); return 3; }
                    // Runs before any staging or applying, and again after a failed apply.
                    engine.Recover();
                    if (mode == "--stage-only") { bool changed = transport.Stage(CancellationToken.None); Record(changed ? "staged" : "current"); return 0; }
                    try { transport.ApplyPending(); }
                    catch (Exception error) { engine.Recover(); Record("update-postponed", error); if (mode == "--apply-pending") return 1; }
                    if (mode == "--apply-pending") { Record("pending-processed"); return 0; }
                    // Checked again after applying so the game only starts from a verified
                    // install.
                    engine.VerifyInstallation();
                    using (var game = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                        FileName = Safe.Under(Root, "cstrike.exe"),
                        Arguments = "-game cstrike -noupdate",
                        WorkingDirectory = Root,
                        UseShellExecute = false
                    }))
                    using (var cancel = new CancellationTokenSource())
                    {
                        Record("game-started");
                        // The receipt retry runs before staging, both on this thread. IsBackground
                        // lets the process exit even if the thread is still running.
                        var worker = new Thread(() => {
                        try { InstallReceipt.Retry(Root, policy, cancel.Token); } catch (Exception error) { Record("install-receipt-pending", error); }
                        try { bool changed = transport.Stage(cancel.Token); Record(changed ? "staged" : "current"); }
                        catch (Exception error) {
                            // A cancellation at shutdown is reported as a deferred update, not a failure.
                            Record(cancel.IsCancellationRequested ? "download-deferred" : "update-check-failed", error);
                        }
                        }) { IsBackground = true }; worker.Start();
                        try
                        {
                            // Throws into the outer catch, which records "failed"; the background
                            // worker may still be running at that point.
                            if (game == null) throw new IOException("Game process did not start");
                            WaitForGameClosure(game);
                            // Cancel the in-flight retry/staging instead of waiting out its timeout.
                            if (!worker.Join(100)) { cancel.Cancel(); worker.Join(3000); }
                            // Re-check once before applying any already-downloaded update.
                            if (!Running()) { engine.Recover(); try { transport.ApplyPending(); Record("game-exited"); } catch (Exception error) { Record("update-postponed", error); } }
                        }
                        finally { if (game != null) game.Dispose(); }
                    }
                    // Returns 0 even when the after-exit apply was postponed, since that outcome
                    // is already recorded.
                    return 0;
                }
                catch (Exception error) { Record("failed", error); return 1; }
                finally { if (owns) single.ReleaseMutex(); }
            }
        }
    }

    static class BuildPolicy
    {
        /// <summary>
        /// Returns fixed values for this build. Core and BaselineManaged map relative paths to hex
        /// digest strings, which the Engine is given through the policy.
        /// </summary>
        static internal Policy Create()
        {
            return new Policy
            {
                Distribution = "main",
                Channel = "stable",
                BuildId = "norneren-nextclient-main-20261129-v2",
                PublicKey = "<RSAKeyValue><Modulus>lUgi1r3D2a3nE7Gf8R9ZBhlye8+/NLtc7ZT/MTNOj9niojTyIetLyiUPRrEuIdYjiAQV1WU9Vk9nFeevM6R4StjqKhoKafjUy1yCsvLQ2Tzm8gvtNL2DyZAepXPuTtNmYekAd4OtXl2uvFqdaGIY4PH+cNWf0RqXyitgeIfVUTKSzzVLx3UTusmS4pLLzL/J14Y+wDQV6pPdKljTVYLA70dgB9Jjq1f/dCBZeqm+OPb1etGULT76NPegcb5Ixp16BSYpIO3nqwIFaL+Uaz0yM3kaZQdpk5UhjTu4qEkIfcaeQtEvdlSheiS4VMi4e/NlzlStblITRrvkx709yJzHQuMfmJ5gLopbZJ2Eokz5krSeOzgsSmzQegEmE/ki7Vrf8wg4B3g5PfcM+p2StpdOlq+bwHp52SHUkuBdbhlm/W+43UxqBeGYhKtL3eOEvKe6Q2QrgFNRNEW9RFKcw1RtfnD6GDX9U2DoS0o/KTHAO5tZS0djNsL3AZLfIn9BKF/V</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                Origin = "https://updates.example/cs/updates/nextclient/main/stable/",
                ClientVersion = "native-release-v4",
                BaselineBuild = 25305,
                Core = { { "cstrike.exe", "48f786c16129a4ddeef6fc4799f18cef6afb91717e1db623f528060830e338c4" },{ "next_lib.dll", "9d2e4f6576bad5c627781e4f8affad3993ddf00acf0fd8f2dfe1bc1b4ee5e7b4" },{ "next_engine_mini.dll", "c50507691f121558637c43cf97aac10a6a73a7e1eb68e907ca900af0f0147666" } },
                BaselineManaged = { { "cstrike/cl_dlls/GameUI.dll", "9b7ad716426e696fbc00d403e4d9ffe11dc9c2ac2d145a05ed78b669e455c180" },{ "norneren/update-version.json", "c7d5d8b50f6c5a39087ba61e543dc691dc119b34667f445dbb336ab4069241ef" } }
            };
        }
    }
}
