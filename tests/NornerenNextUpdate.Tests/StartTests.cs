/*
 * Runs the built updater under mono as a child process in a scratch folder to check its exit codes
 * and status.json, and calls InstallArguments.Parse directly to pin down which command lines it
 * accepts.
 */
using System;
using System.Diagnostics;
using System.IO;
using Norneren.NextUpdate;
using Xunit;

namespace Norneren.NextUpdate.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The executable is named relative to WorkingDirectory, so it must first be copied into
        /// folder; WaitForExit has no timeout.
        /// </summary>
        static int Run(string folder, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("mono", "NornerenNextUpdate.exe " + arguments) { WorkingDirectory = folder, UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ShippedUpdaterStopsAtTheCoreFileCheck()
        {
            string folder = Path.Combine(Path.GetTempPath(), "nnu-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "norneren"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NornerenNextUpdate.exe"), Path.Combine(folder, "NornerenNextUpdate.exe"));
            File.WriteAllText(Path.Combine(folder, "norneren", "release.json"), "{\"buildId\":\"norneren-nextclient-main-20261129-v2\",\"partner\":\"norneren-main\",\"product\":\"NORNEREN NextClient\"}");
            // The content cannot match the hash the shipped updater expects for cstrike.exe, and
            // the other core files are absent.
            File.WriteAllText(Path.Combine(folder, "cstrike.exe"), "stand-in");

            // An unknown argument exits with 2, while a failed verification exits with 1 and
            // records failed in status.json.
            Assert.Equal(2, Run(folder, "--bogus"));
            Assert.Equal(1, Run(folder, "--verify"));
            string status = File.ReadAllText(Path.Combine(folder, ".norneren-next-updater", "status.json"));
            Assert.Contains("\"state\":\"failed\"", status);
            Assert.Contains("Immutable game file changed: cstrike.exe", status);
        }

        [Fact]
        public void CommandLineAcceptsOnlyTheKnownModes()
        {
            string mode, token, hex = new string('a', 64);
            // No arguments default to play.
            Assert.True(InstallArguments.Parse(new string[0], out mode, out token));
            Assert.Equal("play", mode);
            foreach (string word in new[] { "play", "--stage-only", "--apply-pending", "--verify" })
            {
                Assert.True(InstallArguments.Parse(new[] { word }, out mode, out token));
                Assert.Equal(word, mode);
            }
            // --install-complete is accepted only with --no-launch, and the token stays null
            // without --download-token.
            Assert.True(InstallArguments.Parse(new[] { "--install-complete", "--no-launch" }, out mode, out token));
            Assert.Equal("--install-complete --no-launch", mode);
            Assert.Null(token);
            Assert.True(InstallArguments.Parse(new[] { "--install-complete", "--no-launch", "--download-token", hex }, out mode, out token));
            Assert.Equal(hex, token);

            Assert.False(InstallArguments.Parse(new[] { "--update" }, out mode, out token));
            // The cases refuse an unknown mode, extra words after a mode, --install-complete
            // alone, and a token in upper case or one character short.
            Assert.False(InstallArguments.Parse(new[] { "--verify", "play" }, out mode, out token));
            Assert.False(InstallArguments.Parse(new[] { "--install-complete" }, out mode, out token));
            Assert.False(InstallArguments.Parse(new[] { "--install-complete", "--no-launch", "--download-token", hex.ToUpperInvariant() }, out mode, out token));
            Assert.False(InstallArguments.Parse(new[] { "--install-complete", "--no-launch", "--download-token", hex.Substring(1) }, out mode, out token));
            // A refused parse leaves mode null.
            Assert.Null(mode);
        }
    }
}
