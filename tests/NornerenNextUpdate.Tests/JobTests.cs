/*
 * Exercises the updater's Engine, Transport, InstallReceipt and Safe helpers against a fresh
 * temporary game folder per test and one local HTTPS proxy server shared through the Publisher
 * fixture. Each test instance's constructor lays out a game at build 100: release.json, three core
 * files whose hashes go into the policy, the old GameUI.dll and version metadata. Publish builds a
 * signed release folder, and tests either hand it straight to Engine or point the shared server's
 * Folder at it so Transport downloads it. The assertions then read what the updater leaves on
 * disk: pending.json, journal.json, the installed receipt and the reported build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Norneren.NextUpdate.Stubs;
using Xunit;

namespace Norneren.NextUpdate.Tests
{
    // One key and one stand-in release server for the class; each test has its own game folder and release folder.
    public sealed class Publisher : IDisposable
    {
        /// <summary>
        /// Only the public half reaches the updater, through Policy.PublicKey; the private half
        /// signs every manifest in Publish, so both sides of a test share this one key.
        /// </summary>
        public readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072);
        public readonly ReleaseServer Server = new ReleaseServer();

        public Publisher()
        {
            // Process-wide: any WebRequest that does not set its own proxy goes to the loopback
            // server, which expects a CONNECT tunnel before TLS; Dispose does not reset it.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Server.Port);
            // Also process-wide: a server certificate passes only if its hash equals the server's
            // own certificate, so any other certificate, or none, makes the HTTPS request fail.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == Server.Certificate.GetCertHashString();
        }

        public void Dispose() { Server.Dispose(); Key.Dispose(); }
    }

    /// <summary>
    /// xUnit builds one Publisher for the class but a new JobTests per test, so root and policy are
    /// fresh each time while the key and the server's Folder are shared.
    /// </summary>
    public class JobTests : IClassFixture<Publisher>
    {
        /// <summary>
        /// The build the game folder starts at; Publish(Baseline) yields a release no newer than
        /// it, Publish(Baseline + 1) yields build 101.
        /// </summary>
        const int Baseline = 100;
        static readonly byte[] OldGameUi = Encoding.ASCII.GetBytes("GameUI build 100");
        static readonly byte[] NewGameUi = Encoding.ASCII.GetBytes("GameUI build 101");
        readonly Publisher publisher;
        readonly string root = Temporary("game");
        readonly Policy policy;

        public JobTests(Publisher publisher)
        {
            this.publisher = publisher;
            // Origin ends in the same path the server serves releases under; BaselineBuild matches
            // the version metadata written below.
            policy = new Policy { Distribution = "main", Channel = "stable", BuildId = "norneren-nextclient-main-20261129-v2", PublicKey = publisher.Key.ToXmlString(false), Origin = "https://updates.example/cs/updates/nextclient/main/stable/", ClientVersion = "native-release-v4", BaselineBuild = Baseline };
            Write("norneren/release.json", Encoding.ASCII.GetBytes("{\"buildId\":\"norneren-nextclient-main-20261129-v2\",\"partner\":\"norneren-main\",\"product\":\"NORNEREN NextClient\"}"));
            // Write returns the bytes it wrote, so each hash in policy.Core matches the file on
            // disk exactly until a test rewrites it.
            foreach (string core in new[] { "cstrike.exe", "next_lib.dll", "next_engine_mini.dll" })
                policy.Core[core] = Safe.Hash(Write(core, Encoding.ASCII.GetBytes("core " + core)));
            Write("cstrike/cl_dlls/GameUI.dll", OldGameUi);
            // These bytes must equal the previous bytes that Publish hashes for the version
            // payload, or the recorded previousSha256 would not match the installed file.
            Write("norneren/update-version.json", Encoding.ASCII.GetBytes(Engine.VersionMetadata(Baseline, "main")));
        }

        static string Temporary(string name)
        {
            // The GUID keeps folders from clashing between tests and runs.
            string path = Path.Combine(Path.GetTempPath(), "nnu-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        byte[] Write(string relative, byte[] bytes)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        string Read(string relative) { return File.ReadAllText(Path.Combine(root, relative)); }

        /// <summary>
        /// Each call makes a new Engine over the same root and policy, so later calls see whatever
        /// earlier ones left on disk; the default callback reports the game as not running.
        /// </summary>
        Engine Game(Func<bool> running = null) { return new Engine(root, policy, running ?? (() => false)); }

        // A release folder as the publisher signs it: blobs, manifest.json and manifest.sig.
        string Publish(int build, string channel = "stable", double issuedDaysAgo = 1)
        {
            // Each payload is stored as its SHA-256 plus .bin; GameUI.dll replaces an existing
            // file (create false) while the version file is marked create true, and both record
            // the hash of the baseline bytes as previousSha256.
            string folder = Temporary("release");
            var files = new List<ReleaseFile>();
            var payloads = new[] { new { path = "cstrike/cl_dlls/GameUI.dll", bytes = NewGameUi, create = false, previous = OldGameUi }, new { path = "norneren/update-version.json", bytes = Encoding.ASCII.GetBytes(Engine.VersionMetadata(build, "main")), create = true, previous = Encoding.ASCII.GetBytes(Engine.VersionMetadata(Baseline, "main")) } };
            foreach (var payload in payloads)
            {
                string hash = Safe.Hash(payload.bytes);
                File.WriteAllBytes(Path.Combine(folder, hash + ".bin"), payload.bytes);
                files.Add(new ReleaseFile { path = payload.path, blob = hash + ".bin", sha256 = hash, previousSha256 = new[] { Safe.Hash(payload.previous) }, size = payload.bytes.Length, create = payload.create });
            }
            // With the default of 1, the manifest was issued a day ago and expires 29 days from
            // now; issuedDaysAgo 31 puts the expiry one day in the past.
            DateTime issued = DateTime.UtcNow.AddDays(-issuedDaysAgo);
            byte[] manifest = Encoding.UTF8.GetBytes(Safe.Json.Serialize(new Manifest { schema = 1, build = build, minUpdaterVersion = 1, product = "NORNEREN NextClient", distribution = "main", channel = channel, buildId = policy.BuildId, version = "1." + build, issuedAt = issued.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), expiresAt = issued.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), files = files.ToArray() }));
            File.WriteAllBytes(Path.Combine(folder, "manifest.json"), manifest);
            // The signature covers the exact manifest bytes (RSA PKCS#1 v1.5 over SHA-256,
            // Base64), so editing manifest.json afterwards invalidates it.
            File.WriteAllText(Path.Combine(folder, "manifest.sig"), Convert.ToBase64String(publisher.Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            return folder;
        }

        [Fact]
        public void VerifyInstallationChecksTheCoreFiles()
        {
            Game().VerifyInstallation();
            // A new Engine is needed so the check runs against the changed file.
            Write("next_lib.dll", Encoding.ASCII.GetBytes("changed"));
            Assert.Equal("Immutable game file changed: next_lib.dll", Assert.Throws<IOException>(() => Game().VerifyInstallation()).Message);
        }

        [Fact]
        public void StageFetchesOnlyANewerSignedBuild()
        {
            var transport = new Transport(Game());
            // Build 100 equals the installed build, so Stage returns false and writes no
            // pending.json; the same transport then stages build 101.
            publisher.Server.Folder = Publish(Baseline);
            Assert.False(transport.Stage(CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(root, ".norneren-next-updater/pending.json")));

            publisher.Server.Folder = Publish(Baseline + 1);
            Assert.True(transport.Stage(CancellationToken.None));
            Assert.Contains("\"build\":101", Read(".norneren-next-updater/pending.json"));
        }

        [Fact]
        public void ApplyPendingReplacesManagedFilesAndRejectsReplay()
        {
            var transport = new Transport(Game());
            publisher.Server.Folder = Publish(Baseline + 1);
            Assert.True(transport.Stage(CancellationToken.None));
            Assert.True(transport.ApplyPending());

            Assert.Equal(NewGameUi, File.ReadAllBytes(Path.Combine(root, "cstrike/cl_dlls/GameUI.dll")));
            Assert.Equal(Engine.VersionMetadata(Baseline + 1, "main"), Read("norneren/update-version.json"));
            Assert.True(File.Exists(Path.Combine(root, ".norneren-next-updater/installed/manifest.json")));
            Assert.Equal(Baseline + 1, Game().CurrentBuild());
            Assert.False(File.Exists(Path.Combine(root, ".norneren-next-updater/pending.json")));
            // Replaying the folder just applied is refused because build 101 is no longer newer
            // than the installed build.
            Assert.Equal("Update downgrade or replay rejected", Assert.Throws<IOException>(() => Game().Apply(publisher.Server.Folder)).Message);
        }

        [Fact]
        public void RecoverRollsBackAnInterruptedApply()
        {
            string gameUi = Path.Combine(root, "cstrike/cl_dlls/GameUI.dll");
            // The running check reports true once GameUI.dll already holds the new bytes, so Apply
            // stops after that replacement but before finishing, leaving an uncommitted journal.
            Engine interrupted = Game(() => Safe.HashFile(gameUi) == Safe.Hash(NewGameUi));
            Assert.Equal("Game is running; update postponed", Assert.Throws<IOException>(() => interrupted.Apply(Publish(Baseline + 1))).Message);
            Assert.Equal(NewGameUi, File.ReadAllBytes(gameUi));
            Assert.Contains("\"committed\":false,\"rolledBack\":false", Read(".norneren-next-updater/journal.json"));

            // A default Engine reports the game as not running, so Recover can restore the old
            // bytes and return the build to 100.
            Game().Recover();
            Assert.Equal(OldGameUi, File.ReadAllBytes(gameUi));
            Assert.Contains("\"rolledBack\":true", Read(".norneren-next-updater/journal.json"));
            Assert.Equal(Baseline, Game().CurrentBuild());
        }

        [Fact]
        public void RecoverRewritesACommittedReceiptAndRetiresAnObsoleteJournal()
        {
            Game().Apply(Publish(Baseline + 1));
            // Removing the receipt leaves only the committed journal for Recover to rebuild it
            // from.
            Directory.Delete(Path.Combine(root, ".norneren-next-updater/installed"), true);
            Game().Recover();
            Assert.Equal(Baseline + 1, Game().CurrentBuild());

            // policy is the same object Game() passes on, so raising the baseline to 102 with
            // GameUI's new hash makes the committed journal obsolete to the next Recover.
            policy.BaselineBuild = Baseline + 2;
            policy.BaselineManaged["cstrike/cl_dlls/GameUI.dll"] = Safe.Hash(NewGameUi);
            Game().Recover();
            Assert.Contains("\"retiredByInstaller\":true", Read(".norneren-next-updater/journal.json"));
        }

        [Fact]
        public void InstallReceiptIsSentOnlyWithConsent()
        {
            // 64 lowercase characters; the argument tests show tokens of another length or case
            // are refused.
            string token = new string('c', 64);
            InstallReceipt.Complete(root, policy, token);
            Assert.Contains(token, Read("norneren/install-pending.json"));
            Assert.True(InstallReceipt.Retry(root, policy, CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(root, "norneren/install-recorded.json")));
            Assert.False(File.Exists(Path.Combine(root, "norneren/install-pending.json")));
            // The server thread adds events under the same lock; the event must carry the install
            // ID stored in install-id.bin and the token passed to Complete.
            lock (publisher.Server.Events) Assert.Contains(publisher.Server.Events, e => e["installId"] as string == Read("norneren/install-id.bin") && e["downloadToken"] as string == token);

            string declined = Temporary("declined");
            Directory.CreateDirectory(Path.Combine(declined, "norneren"));
            // A DPAPI-protected profile for this build with mode off, scoped to the current user.
            File.WriteAllBytes(Path.Combine(declined, "norneren/native-gameplay-profile.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"build\":\"" + policy.BuildId + "\",\"mode\":\"off\"}"), null, DataProtectionScope.CurrentUser));
            InstallReceipt.Complete(declined, policy, token);
            Assert.False(InstallReceipt.Retry(declined, policy, CancellationToken.None));
            // Declined consent leaves nothing but the profile: no pending file, install ID or
            // recorded marker.
            Assert.Equal(new[] { "native-gameplay-profile.bin" }, Directory.GetFiles(Path.Combine(declined, "norneren")).Select(Path.GetFileName));
        }

        [Fact]
        public void ReadManifestRejectsTamperedExpiredAndForeignManifests()
        {
            string tampered = Publish(Baseline + 1);
            // The edit happens after signing, so only the signature check can catch it.
            File.WriteAllText(Path.Combine(tampered, "manifest.json"), File.ReadAllText(Path.Combine(tampered, "manifest.json")).Replace("\"build\":101", "\"build\":102"));
            Assert.Equal("Invalid update signature", Assert.Throws<IOException>(() => Game().ReadManifest(tampered, true)).Message);
            // Issued 31 days ago with a 30-day life, the manifest expired a day ago.
            Assert.Equal("Update is expired or future-dated", Assert.Throws<IOException>(() => Game().ReadManifest(Publish(Baseline + 1, issuedDaysAgo: 31), true)).Message);
            // The channel beta differs from the policy's stable.
            Assert.Equal("Update identity or schema rejected", Assert.Throws<IOException>(() => Game().ReadManifest(Publish(Baseline + 1, "beta"), true)).Message);
        }

        [Fact]
        public void StageRejectsABlobWhoseHashDiffers()
        {
            publisher.Server.Folder = Publish(Baseline + 1);
            // The manifest still names the hash of NewGameUi, but the blob now holds other bytes.
            File.WriteAllBytes(Path.Combine(publisher.Server.Folder, Safe.Hash(NewGameUi) + ".bin"), Encoding.ASCII.GetBytes("GameUI build 666"));
            Assert.Equal("Downloaded payload hash mismatch", Assert.Throws<IOException>(() => new Transport(Game()).Stage(CancellationToken.None)).Message);
            Assert.False(File.Exists(Path.Combine(root, ".norneren-next-updater/pending.json")));
            // Assert.Empty throws if staging is missing, so the folder must exist yet hold no
            // leftover subfolder.
            Assert.Empty(Directory.GetDirectories(Path.Combine(root, ".norneren-next-updater/staging")));
        }

        [Theory]
        [InlineData("../cstrike.exe")]
        [InlineData("cstrike/../../cstrike.exe")]
        [InlineData("/etc/passwd")]
        [InlineData("cstrike\\cl_dlls\\GameUI.dll")]
        [InlineData("cstrike/CON.dll")]
        [InlineData("nul")]
        public void SafeUnderRejectsUnsafePaths(string relative)
        {
            // The cases cover climbing out with .., climbing out after a subfolder, an absolute
            // path, backslash separators and the reserved device names CON and nul.
            Assert.Throws<IOException>(() => Safe.Under(root, relative));
        }
    }
}
