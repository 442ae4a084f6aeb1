/*
 * Runs the self-update helper as a separate mono process against a temporary install folder that
 * holds a small placeholder RaldaRa.exe, then checks the folder afterwards. StagePackage writes a
 * package under .selfupdate/staging, as either a zip with one RaldaRa.exe entry or a bare exe.
 * RunHelper passes the package path, the expected SHA-256, the launcher name and the restart name
 * on the command line. Each test checks the exit code, whether the launcher was replaced, the
 * backup folder and the log. TestFiles supplies temp folders, cleanup and the process runner.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

namespace RaldaRa.Tests
{
    /// <summary>
    /// Runs RaldaRa.SelfUpdater.exe as the launcher starts it, on an install folder made here.
    /// Under Mono the launcher it restarts must be a managed exe, so a copy of the helper serves.
    /// </summary>
    public sealed class SelfUpdaterTests : IDisposable
    {
        internal static readonly string HelperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RaldaRa.SelfUpdater.exe");
        /// <summary>
        /// These five bytes differ from the helper's bytes, so each test can tell whether
        /// RaldaRa.exe was replaced.
        /// </summary>
        private static readonly byte[] OldLauncher = { (byte)'M', (byte)'Z', 1, 2, 3 };
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _install = TestFiles.NewDirectory();

        public SelfUpdaterTests()
        {
            File.WriteAllBytes(Path.Combine(_install, "RaldaRa.exe"), OldLauncher);
        }

        public void Dispose() => TestFiles.Delete(_install);

        [Theory]
        [InlineData(".zip")]
        [InlineData(".exe")]
        public void PackageReplacesLauncherKeepsBackupAndRestarts(string extension)
        {
            string package = StagePackage(extension, File.ReadAllBytes(HelperPath));

            // The hash is taken over the package file itself, which is the whole zip and not the
            // entry inside it, and exit code 0 means success.
            Assert.Equal(0, RunHelper(package, Sha256(package)));

            Assert.Equal(File.ReadAllBytes(HelperPath), File.ReadAllBytes(Path.Combine(_install, "RaldaRa.exe")));
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(_install, ".selfupdate", "backup")));
            // The backup folder name must be 14 digits, an underscore and 32 lowercase hex
            // characters. This is the timestamp-and-Guid shape that StagePackage uses for staging
            // folders, without the v23_ prefix.
            Assert.Matches(@"^\d{14}_[0-9a-f]{32}$", Path.GetFileName(backup));
            Assert.Equal(OldLauncher, File.ReadAllBytes(Path.Combine(backup, "RaldaRa.exe")));
            // The text must match exactly, so the helper has to write the uppercase, dash-free hex
            // form that Sha256 returns, with no trailing newline.
            Assert.Equal(Sha256(Path.Combine(backup, "RaldaRa.exe")), File.ReadAllText(Path.Combine(backup, "RaldaRa.exe.sha256")));
            Assert.False(File.Exists(package));
            Assert.Contains("Self update completed.", File.ReadAllText(Path.Combine(_install, ".selfupdate", "selfupdate.log")));
        }

        [Fact]
        public void HashMismatchLeavesLauncherAsItWas()
        {
            string package = StagePackage(".zip", File.ReadAllBytes(HelperPath));

            // A hash that is well formed but wrong must give exit code 1 and leave the launcher
            // untouched.
            Assert.Equal(1, RunHelper(package, new string('0', 64)));

            Assert.Equal(OldLauncher, File.ReadAllBytes(Path.Combine(_install, "RaldaRa.exe")));
            Assert.Contains("SHA-256 mismatch", File.ReadAllText(Path.Combine(_install, ".selfupdate", "selfupdate.log")));
        }

        [Fact]
        public void RefusedArgumentsChangeNothing()
        {
            // This package sits directly in the install folder instead of under
            // .selfupdate/staging, and it must be refused even though its hash matches.
            string outside = Path.Combine(_install, "RaldaRa.zip");
            WriteZip(outside, File.ReadAllBytes(HelperPath));
            Assert.Equal(1, RunHelper(outside, Sha256(outside)));

            string twoEntries = StagePackage(".zip", File.ReadAllBytes(HelperPath));
            // The hash is taken after the second entry is added, so the only reason left for
            // refusal is the extra entry.
            using (var archive = ZipFile.Open(twoEntries, ZipArchiveMode.Update))
                using (var writer = new StreamWriter(archive.CreateEntry("extra.txt").Open())) writer.Write("extra");
            Assert.Equal(1, RunHelper(twoEntries, Sha256(twoEntries)));

            Assert.Equal(OldLauncher, File.ReadAllBytes(Path.Combine(_install, "RaldaRa.exe")));
            // No backup folder means both refusals happened before any file was copied.
            Assert.False(Directory.Exists(Path.Combine(_install, ".selfupdate", "backup")));
        }

        private string StagePackage(string extension, byte[] launcher)
        {
            // The UTC timestamp and the Guid keep repeated staging folders from colliding.
            string stage = Path.Combine(_install, ".selfupdate", "staging", "v23_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            string package = Path.Combine(stage, "RaldaRa" + extension);
            if (extension == ".zip") WriteZip(package, launcher);
            else File.WriteAllBytes(package, launcher);
            return package;
        }

        internal static void WriteZip(string path, byte[] launcher)
        {
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                using (Stream entry = archive.CreateEntry("RaldaRa.exe").Open()) entry.Write(launcher, 0, launcher.Length);
        }

        private int RunHelper(string package, string sha256)
        {
            // The paths are quoted because temp paths may contain spaces, while the hash and the
            // file names need no quotes.
            return TestFiles.RunMono(HelperPath, "--package \"" + package + "\" --target \"" + _install + "\" --sha256 " + sha256 + " --launcher RaldaRa.exe --restart RaldaRa.exe");
        }

        internal static string Sha256(string path)
        {
            using (var sha = SHA256.Create()) using (var input = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }
    }

    internal static class TestFiles
    {
        public static string NewDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "raldara-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Delete(string path)
        {
            // Cleanup errors are ignored so that a file still held open does not fail an otherwise
            // passing test.
            try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public static int RunMono(string exe, string arguments)
        {
            // The exe is run through the mono on PATH with its path quoted, and a run that lasts
            // longer than 120 seconds fails the test.
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(120000), "The helper did not finish.");
                return process.ExitCode;
            }
        }
    }
}
