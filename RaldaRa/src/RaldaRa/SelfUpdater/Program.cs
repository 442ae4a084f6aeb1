/*
 * Replaces the launcher executable in a target folder with a hash-checked update package, then
 * restarts it. Main parses the options, marks the package's staging folder as held by this
 * process, and waits for the old launcher to exit. It then checks the package's SHA-256 and has
 * PreparePayload turn the package into an executable next to it. The current launcher is copied
 * into a new backup folder with its hash recorded, and the payload is copied over the launcher
 * through CopyVerifiedFile, which stages, re-hashes and commits with retries. On a failure after
 * that copy, the backup is copied back, and an existing launcher is started with a failure flag
 * unless that rollback itself failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using Updater.UtilsClasses;

namespace RaldaRa.SelfUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Name of the launcher that is replaced and restarted, and also the only entry name a ZIP
        /// package may hold.
        /// </summary>
        private const string LauncherFileName = "RaldaRa.exe";
        /// <summary>
        /// Stays null until the options are parsed and the stage is marked, so a failure before
        /// that point is not written to the log.
        /// </summary>
        private static string _logPath;

        /// <summary>
        /// Returns 0 once the new launcher has been started, and 1 on any failure.
        /// </summary>
        private static int Main(string[] args)
        {
            // These are declared outside the try so the catch and finally blocks can tell how far
            // the update got.
            SelfUpdateOptions options = null;
            string preparedPayload = null;
            string backupPath = null;
            bool promoted = false;
            try
            {
                options = SelfUpdateOptions.Parse(args);
                // Throws unless the package sits directly in a staging folder under the target's
                // .selfupdate\staging whose name fits the stage pattern. The owner file it writes
                // lets cleanup see the stage as in use while this process runs.
                SelfUpdateStorage.MarkStageActive(options.TargetDirectory, Path.GetDirectoryName(options.PackagePath));
                _logPath = Path.Combine(options.TargetDirectory, ".selfupdate", "selfupdate.log");
                // Must finish before the launcher file is backed up or overwritten, so that the
                // file is no longer in use by the old launcher.
                WaitForLauncherExit(options);

                using (FileStream package = new FileStream(options.PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // ComputeSha256 yields upper-case hex, so the supplied hash is compared
                    // ignoring case. Hashing reads to the end of the stream, hence the rewind
                    // before PreparePayload.
                    if (!string.Equals(ComputeSha256(package), options.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Launcher update SHA-256 mismatch.");
                    package.Position = 0;
                    preparedPayload = PreparePayload(options, package);
                }

                string currentLauncher = Path.Combine(options.TargetDirectory, LauncherFileName);
                if (File.Exists(currentLauncher))
                {
                    // The folder name is the UTC time as 14 digits, an underscore and 32 hex
                    // digits, which is the form SelfUpdateStorage's backup pattern accepts. The
                    // GUID keeps two runs in the same second apart.
                    string backupDirectory = Path.Combine(options.TargetDirectory, ".selfupdate", "backup", DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N"));
                    SafeFileSystem.EnsureNoReparsePoints(backupDirectory);
                    Directory.CreateDirectory(backupDirectory);
                    backupPath = Path.Combine(backupDirectory, LauncherFileName);
                    CopyVerifiedFile(currentLauncher, backupPath);
                    // Writes RaldaRa.exe.sha256 beside the backup. Cleanup compares it before
                    // keeping this backup as the previous version.
                    SelfUpdateStorage.RecordBackupHash(backupPath);
                }

                // Replaces the launcher. If no launcher existed before, no backup was made, so a
                // later failure has nothing to roll back to.
                CopyVerifiedFile(preparedPayload, currentLauncher);
                // Set only once the new launcher is committed, so rollback is tried only for
                // failures after this point, such as the restart failing.
                promoted = true;
                StartLauncher(options);
                Log("Self update completed.");
                // DeleteOwnedFile ignores IO, access and reparse-point errors, so a leftover
                // package does not turn the result into a failure.
                SafeFileSystem.DeleteOwnedFile(options.PackagePath);
                return 0;
            }
            catch (Exception exception)
            {
                Log("Self update failed: " + exception);
                // Rollback needs both a committed new launcher and a backup of the old one.
                if (promoted && backupPath != null)
                {
                    // If restoring the backup fails, the helper returns without starting whatever
                    // launcher is now in place.
                    try { CopyVerifiedFile(backupPath, Path.Combine(options.TargetDirectory, LauncherFileName)); }
                    catch(Exception rollback) { Log("Rollback failed: " + rollback); return 1; }
                }
                // options is null only when parsing failed, and then there is no target folder to
                // restart in.
                if (options != null && File.Exists(Path.Combine(options.TargetDirectory, LauncherFileName)))
                {
                    // The flag tells the restarted launcher that the update failed. A failure to
                    // start is ignored because the helper returns 1 either way.
                    try { StartLauncher(options, "--self-update-failed"); } catch { }
                }
                return 1;
            }
            finally
            {
                // Runs on both success and failure. CopyVerifiedFile copies the payload rather
                // than moving it, so the payload file is still present here.
                if (preparedPayload != null) SafeFileSystem.DeleteOwnedFile(preparedPayload);
            }
        }

        /// <summary>
        /// Waits up to 60 seconds for the process with the given id to exit, after checking that
        /// its executable is the target's RaldaRa.exe. A non-positive id skips the wait.
        /// </summary>
        private static void WaitForLauncherExit(SelfUpdateOptions options)
        {
            if (options.ProcessId <= 0) return;
            // GetProcessById throws ArgumentException when no process has that id, which is taken
            // to mean the launcher has already exited.
            try
            {
                using (Process process = Process.GetProcessById(options.ProcessId))
                {
                    string expectedPath = Path.Combine(options.TargetDirectory, LauncherFileName);
                    // Refuses to wait on an unrelated process that happens to have this id.
                    if (!string.Equals(Path.GetFullPath(process.MainModule.FileName), expectedPath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("The supplied PID does not belong to the target launcher.");
                    // A launcher still running after the timeout aborts the update before the
                    // launcher file is touched.
                    if (!process.WaitForExit(60000)) throw new TimeoutException("The launcher has not finished shutting down.");
                }
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Writes the launcher exe into the package's staging folder as payload_&lt;guid&gt;.exe, a
        /// name that cleanup accepts as owned. A ZIP must hold exactly one root entry named
        /// RaldaRa.exe of 1 byte to 512 MiB. Any other package is copied as it is.
        /// </summary>
        private static string PreparePayload(SelfUpdateOptions options, Stream package)
        {
            // The payload is written next to the package, inside the same staging folder. The
            // random name keeps it from clashing with an existing file.
            string payload = Path.Combine(Path.GetDirectoryName(options.PackagePath), "payload_" + Guid.NewGuid().ToString("N") + ".exe");
            bool payloadIsOwned = false;
            try
            {
                using (FileStream output = new FileStream(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set only after CreateNew succeeds, so the catch never deletes a file this
                    // call did not create.
                    payloadIsOwned = true;
                    if (string.Equals(Path.GetExtension(options.PackagePath), ".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // leaveOpen keeps the package stream usable by the caller's using block.
                        using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read, true))
                        {
                            if (archive.Entries.Count != 1 || !string.Equals(archive.Entries[0].FullName, LauncherFileName, StringComparison.OrdinalIgnoreCase) || archive.Entries[0].Length <= 0 || archive.Entries[0].Length > 512L * 1024 * 1024)
                                throw new InvalidDataException("Update ZIP must contain only RaldaRa.exe at its root.");
                            // Passing the entry's declared length makes CopyBounded reject content
                            // that expands to more or fewer bytes than the ZIP states.
                            using (Stream entry = archive.Entries[0].Open()) CopyBounded(entry, output, archive.Entries[0].Length);
                        }
                    }
                    else CopyBounded(package, output, package.Length);
                    // Flush(true) pushes the bytes to disk before the file is reopened and later
                    // copied.
                    output.Flush(true);
                }

                // Checks the two-byte MZ header. A one-byte payload fails because the second
                // ReadByte returns -1.
                using (FileStream input = File.OpenRead(payload)) if (input.ReadByte() != 'M' || input.ReadByte() != 'Z') throw new InvalidDataException("Update payload is not a Windows executable.");
                return payload;
            }
            catch
            {
                // Removes a half-written payload before the error reaches Main.
                if (payloadIsOwned) SafeFileSystem.DeleteOwnedFile(payload);
                throw;
            }
        }

        /// <summary>
        /// Copies input to output and requires exactly expected bytes, with expected limited to 1
        /// byte through 512 MiB (536,870,912 bytes). Example: with expected 100, reads of 80 then
        /// 30 fail on the second read, because 30 exceeds the 20 bytes left, and nothing extra is
        /// written.
        /// </summary>
        private static void CopyBounded(Stream input, Stream output, long expected)
        {
            if (expected <= 0 || expected > 512L * 1024 * 1024) throw new InvalidDataException("Invalid update size.");
            byte[] buffer = new byte[81920];
            long copied = 0; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (read > expected - copied) throw new InvalidDataException("Update payload is too large.");
                output.Write(buffer, 0, read); copied += read;
            }
            // A stream that ends early, for example at 90 of 100 bytes, fails here.
            if (copied != expected) throw new InvalidDataException("Update payload is incomplete.");
        }

        /// <summary>
        /// Copies source over target through a temporary file beside the target and verifies the
        /// copy by hash. It then commits the copy, retrying on IOException every 250 ms for up to
        /// 30 seconds.
        /// </summary>
        private static void CopyVerifiedFile(string source, string target)
        {
            SafeFileSystem.EnsureNoReparsePoints(target);
            // For the launcher this gives RaldaRa.exe.<32 hex>.tmp, a name cleanup treats as an
            // owned leftover.
            string temporaryTarget = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            bool temporaryIsOwned = false;
            try
            {
                using (FileStream destination = new FileStream(temporaryTarget, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    temporaryIsOwned = true;
                    using (FileStream input = File.OpenRead(source)) input.CopyTo(destination);
                    destination.Flush(true);
                }
                // Both files are re-read from the start, so a bad copy is caught before the target
                // changes.
                using (Stream original = File.OpenRead(source), copy = File.OpenRead(temporaryTarget))
                    if (ComputeSha256(original) != ComputeSha256(copy)) throw new IOException("Copied launcher SHA-256 mismatch.");
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                while (true)
                {
                    // The exception filter stops catching once the deadline passes, so the last
                    // IOException propagates.
                    try { SafeFileSystem.CommitFile(temporaryTarget, target, CancellationToken.None); return; }
                    catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(250); }
                }
            }
            finally
            {
                // After a successful commit, the temporary file has been moved or swapped into
                // place, so this only removes leftovers from a failed attempt.
                if (temporaryIsOwned) SafeFileSystem.DeleteOwnedFile(temporaryTarget);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and returns 64 upper-case hex
        /// digits without dashes.
        /// </summary>
        private static string ComputeSha256(Stream stream)
        {
            using (SHA256 sha256 = SHA256.Create()) return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
        }

        private static void StartLauncher(SelfUpdateOptions options, string arguments = "")
        {
            // The helper's own id is always appended. For example, "--self-update-failed" becomes
            // "--self-update-failed --self-update-helper-pid 4321", and empty arguments give just
            // the pid pair. SelfUpdateStorage.WaitForHelperExit reads this pair.
            arguments = (arguments + " --self-update-helper-pid " + Process.GetCurrentProcess().Id).Trim();
            using (Process started = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(options.TargetDirectory, LauncherFileName),
                WorkingDirectory = options.TargetDirectory,
                Arguments = arguments,
                UseShellExecute = false
            }))
            {
                // Process.Start can return null without throwing. The using only releases the
                // handle and does not wait for the launcher.
                if (started == null) throw new IOException("Could not restart the launcher.");
            }
        }

        /// <summary>
        /// Appends a UTC round-trip timestamp and the message. Every exception is swallowed, so
        /// logging cannot break the update or the rollback.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                if (!string.IsNullOrEmpty(_logPath))
                {
                    File.AppendAllText(_logPath,
                        DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
