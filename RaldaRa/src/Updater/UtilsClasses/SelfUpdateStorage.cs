/*
 * Tracks and tidies the .selfupdate working area of an install folder, which holds staging folders
 * used by helper runs and backup folders holding earlier launchers. A helper marks its stage with
 * an owner file holding its process id and start time, or "0" once finished. Cleanup reads these
 * marks and deletes stages no longer in use; when no stage is in use, it keeps one backup of an
 * earlier launcher and deletes the other owned backups. Cleanup holds a per-folder named mutex and
 * backs off while a helper from the install's staging is running. WaitForHelperExit lets a
 * restarted launcher wait for the helper that started it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Updater.UtilsClasses
{
    public static class SelfUpdateStorage
    {
        /// <summary>
        /// BackupHashFile is RaldaRa.exe.sha256, the name RecordBackupHash produces for a backup
        /// file named RaldaRa.exe.
        /// </summary>
        private const string LauncherName = "RaldaRa.exe", HelperName = "RaldaRa.SelfUpdater.exe", OwnerFile = ".raldara-owner", OwnedFile = ".raldara-owned", BackupHashFile = LauncherName + ".sha256";
        /// <summary>
        /// BackupName accepts 14 digits with an optional underscore and 32 hex digits, the backup
        /// folder form Program creates. StageName puts "v", digits and an underscore in front of
        /// the same form.
        /// </summary>
        private static readonly Regex BackupName = new Regex(@"\A\d{14}(?:_[0-9a-f]{32})?\z", RegexOptions.IgnoreCase), StageName = new Regex(@"\Av\d+_\d{14}(?:_[0-9a-f]{32})?\z", RegexOptions.IgnoreCase);

        /// <summary>
        /// Writes "&lt;pid&gt;:&lt;start ticks UTC&gt;" to the stage's owner file. IsStageActive
        /// needs both values to match, so a later process reusing the id is not mistaken for this
        /// one.
        /// </summary>
        public static void MarkStageActive(string installDirectory, string stage)
        {
            ValidateStage(installDirectory, stage);
            using (Process current = Process.GetCurrentProcess())
                File.WriteAllText(Path.Combine(stage, OwnerFile), current.Id.ToString(CultureInfo.InvariantCulture) + ":" + current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// "0" marks the stage as finished, which IsStageActive reads as inactive, so cleanup may
        /// delete it.
        /// </summary>
        public static void MarkStageFinished(string installDirectory, string stage)
        {
            ValidateStage(installDirectory, stage);
            File.WriteAllText(Path.Combine(stage, OwnerFile), "0");
        }

        /// <summary>
        /// Stores the backup's hash in a sibling file named after it with .sha256 added.
        /// </summary>
        public static void RecordBackupHash(string launcherBackup)
        {
            SafeFileSystem.EnsureNoReparsePoints(launcherBackup);
            string hashFile = launcherBackup + ".sha256"; SafeFileSystem.EnsureNoReparsePoints(hashFile);
            File.WriteAllText(hashFile, GetHash(launcherBackup));
        }

        /// <summary>
        /// Waits at most 15 seconds, in 100 ms slices that check the token, for the process named
        /// by the first valid "--self-update-helper-pid &lt;id&gt;" pair. It waits only if that
        /// process runs RaldaRa.SelfUpdater.exe from under the install's staging folder. A missing
        /// process, an exited one or an unreadable module ends the wait silently. The loop bound i
        /// + 1 &lt; Length ensures every flag has a value to read.
        /// </summary>
        public static void WaitForHelperExit(string installDirectory, string[] arguments, CancellationToken token)
        {
            for (int i = 0; i + 1 < arguments.Length; i++)
            {
                int processId;
                if (arguments[i] != "--self-update-helper-pid" || !int.TryParse(arguments[i + 1], out processId) || processId <= 0) continue;
                try
                {
                    using (Process helper = Process.GetProcessById(processId))
                    {
                        if (!IsHelperPath(installDirectory, helper.MainModule.FileName)) break;
                        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                        while (!helper.WaitForExit(100) && DateTime.UtcNow < deadline)
                            token.ThrowIfCancellationRequested();
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                // Only the first valid pid pair is considered, whatever the outcome.
                break;
            }
        }

        /// <summary>
        /// Returns without deleting anything in several cases: .selfupdate or the launcher is
        /// missing, the install folder is a drive root, another cleanup for the same folder holds
        /// the lock, or a helper from this install's staging is running.
        /// </summary>
        public static void Cleanup(string installDirectory, CancellationToken token = default(CancellationToken))
        {
            bool lockHeld = false; Mutex cleanupLock = null;
            try
            {
                token.ThrowIfCancellationRequested();
                string root = Path.GetFullPath(installDirectory).TrimEnd('\\', '/'), updateRoot = Path.Combine(root, ".selfupdate");
                SafeFileSystem.EnsureNoReparsePoints(updateRoot);
                if (!Directory.Exists(updateRoot) || !File.Exists(Path.Combine(root, LauncherName))) return;
                if (string.Equals(root, Path.GetPathRoot(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
                // The mutex name comes from the SHA-256 of the upper-cased full path, so
                // differently cased spellings of one folder share a lock. Local\ limits the name
                // to the current session.
                using (SHA256 sha256 = SHA256.Create())
                    cleanupLock = new Mutex(false, @"Local\RaldaRaSelfUpdateCleanup_" + BitConverter.ToString(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-", ""));
                // WaitOne(0) does not wait, and an abandoned mutex still counts as acquired.
                try { lockHeld = cleanupLock.WaitOne(0); } catch (AbandonedMutexException) { lockHeld = true; }
                if (!lockHeld || HasActiveHelper(root)) return;

                string staging = Path.Combine(updateRoot, "staging");
                SafeFileSystem.EnsureNoReparsePoints(staging);
                bool hasActiveStage = false;
                if (Directory.Exists(staging))
                {
                    foreach (string stage in Directory.GetDirectories(staging))
                    {
                        token.ThrowIfCancellationRequested();
                        // Folders not named like a stage are never touched.
                        if (!StageName.IsMatch(Path.GetFileName(stage))) continue;
                        SafeFileSystem.EnsureNoReparsePoints(stage);
                        if (IsStageActive(stage)) hasActiveStage = true;
                        else TryDeleteDirectory(stage, true, token);
                    }
                    DeleteIfEmpty(staging);
                }
                // Backups are pruned only when no stage is active.
                if (!hasActiveStage) RetainPreviousVersion(root, token);
                DeleteIfEmpty(updateRoot);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException)
            {
                // IO, access and reparse-point errors end this pass and are logged. Cancellation
                // and other exceptions propagate.
                Log(installDirectory, "Self-update cleanup deferred: " + exception.Message);
            }
            finally
            {
                // The mutex is released only if this call acquired it, but it is always disposed.
                if (lockHeld) cleanupLock.ReleaseMutex();
                if (cleanupLock != null) cleanupLock.Dispose();
            }
        }

        /// <summary>
        /// Backups are ordered newest first by their 14-digit prefix, then by creation time, then
        /// by name. A backup becomes a candidate if its RaldaRa.exe starts with MZ and any hash
        /// file beside it is at most 128 bytes and matches. The kept backup is the newest candidate
        /// whose launcher differs from the current one, or else the newest candidate. Example: if
        /// the newest, A, equals the current launcher and the older B differs, B is kept and A is
        /// deleted. With no candidates, nothing is deleted.
        /// </summary>
        private static void RetainPreviousVersion(string root, CancellationToken token)
        {
            string backups = Path.Combine(root, ".selfupdate", "backup");
            SafeFileSystem.EnsureNoReparsePoints(backups);
            if (!Directory.Exists(backups)) return;

            string currentHash = GetHash(Path.Combine(root, LauncherName));
            var owned = new List<string>();
            var candidates = new List<KeyValuePair<string, string>>();
            foreach (string backup in Directory.GetDirectories(backups)
                .Where(path => BackupName.IsMatch(Path.GetFileName(path)))
                .OrderByDescending(path => Path.GetFileName(path).Substring(0, 14), StringComparer.Ordinal)
                .ThenByDescending(Directory.GetCreationTimeUtc)
                .ThenByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                if (!BackupName.IsMatch(Path.GetFileName(backup)) || !IsOwnedDirectory(backup, false)) continue;
                // Owned backups are collected before the content checks, so backups that fail
                // those checks are still deleted once a previous version is chosen.
                owned.Add(backup);
                string launcher = Path.Combine(backup, LauncherName);
                if (!File.Exists(launcher)) continue;
                using (FileStream input = File.OpenRead(launcher))
                    if (input.Length < 2 || input.ReadByte() != 'M' || input.ReadByte() != 'Z') continue;
                string hash = GetHash(launcher);
                string hashFile = Path.Combine(backup, BackupHashFile);
                // A missing hash file does not rule out a backup, but a present one must hold the
                // matching hash.
                if (File.Exists(hashFile) && (new FileInfo(hashFile).Length > 128 || !string.Equals(hash, File.ReadAllText(hashFile).Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                candidates.Add(new KeyValuePair<string, string>(backup, hash));
            }
            // The Key of a default KeyValuePair is null, so an empty candidate list leaves
            // previous null.
            string previous = candidates.FirstOrDefault(entry => !string.Equals(entry.Value, currentHash, StringComparison.OrdinalIgnoreCase)).Key ?? candidates.FirstOrDefault().Key;
            if (previous != null)
                foreach (string backup in owned.Where(path => !string.Equals(path, previous, StringComparison.OrdinalIgnoreCase)))
                    TryDeleteDirectory(backup, false, token);
            DeleteIfEmpty(backups);
        }

        /// <summary>
        /// Owner-file rules: a file over 128 bytes or a malformed one counts as active, and "0"
        /// counts as finished. "pid:ticks" counts as active only while that process runs with the
        /// same start time. An unreadable process (Win32Exception) counts as active, and a missing
        /// one as finished.
        /// </summary>
        private static bool IsStageActive(string stage)
        {
            string owner = Path.Combine(stage, OwnerFile);
            SafeFileSystem.EnsureNoReparsePoints(owner);
            if (File.Exists(owner))
            {
                if (new FileInfo(owner).Length > 128) return true;
                string value = File.ReadAllText(owner).Trim();
                if (value == "0") return false;
                string[] parts = value.Split(':');
                int processId;
                long startTicks;
                if (parts.Length != 2 || !int.TryParse(parts[0], out processId) || processId <= 0 || !long.TryParse(parts[1], out startTicks)) return true;
                try { using (Process process = Process.GetProcessById(processId)) return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks; }
                catch (ArgumentException) { return false; }
                catch (InvalidOperationException) { return false; }
                catch (System.ComponentModel.Win32Exception) { return true; }
            }
            // Without an owner file, a stage counts as active if it is less than a day old and
            // holds a .zip or an .exe other than the helper. && binds tighter than ||, so the
            // helper exclusion applies only to .exe files.
            return Directory.GetFiles(stage).Any(path => string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) && !string.Equals(Path.GetFileName(path), HelperName, StringComparison.OrdinalIgnoreCase)) && DateTime.UtcNow - Directory.GetCreationTimeUtc(stage) < TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Returns true only if every entry has an expected name, so a folder holding anything else
        /// is never deleted. Files allowed anywhere are RaldaRa.exe, its .config, its .sha256 and
        /// RaldaRa.exe.&lt;32 hex&gt;.tmp leftovers. Stages may also hold the helper and its
        /// .config, the owner and owned markers, any .zip and payload_&lt;32 hex&gt;.exe, plus a
        /// subfolder named payload that is checked by the non-stage rules. An empty folder counts
        /// as owned.
        /// </summary>
        private static bool IsOwnedDirectory(string directory, bool staging)
        {
            SafeFileSystem.EnsureNoReparsePoints(directory);
            foreach (string entry in Directory.GetFileSystemEntries(directory))
            {
                SafeFileSystem.EnsureNoReparsePoints(entry);
                string name = Path.GetFileName(entry);
                bool isDirectory = Directory.Exists(entry);
                if (isDirectory)
                {
                    if (!staging || name != "payload" || !IsOwnedDirectory(entry, false)) return false;
                    continue;
                }
                // These exact-name checks are case-sensitive, unlike the .zip and pattern checks.
                if (name == LauncherName || name == LauncherName + ".config" || name == BackupHashFile) continue;
                bool ownedStageFile = staging && (name == HelperName || name == HelperName + ".config" || name == OwnedFile || name == OwnerFile || string.Equals(Path.GetExtension(name), ".zip", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(name, @"\Apayload_[0-9a-f]{32}\.exe\z", RegexOptions.IgnoreCase));
                // Leftover "RaldaRa.exe.<guid>.tmp" files from an interrupted copy are allowed in
                // both kinds of folder.
                if (!ownedStageFile && !Regex.IsMatch(name, @"\ARaldaRa\.exe\.[0-9a-f]{32}\.tmp\z", RegexOptions.IgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes an owned folder's files, plus, for a stage, those in its payload subfolder, then
        /// removes the emptied folders. Every file is opened before any is deleted, so a file held
        /// open by another process makes the open fail before anything is removed. IO, access and
        /// reparse-point errors are traced and the folder is left for a later pass; cancellation
        /// propagates.
        /// </summary>
        private static void TryDeleteDirectory(string directory, bool staging, CancellationToken token)
        {
            try
            {
                if (!IsOwnedDirectory(directory, staging)) return;
                var paths = new List<string> { directory };
                if (staging && Directory.Exists(Path.Combine(directory, "payload"))) paths.Add(Path.Combine(directory, "payload"));
                string[] files = paths.SelectMany(Directory.GetFiles).ToArray();
                var locks = new List<FileStream>();
                try
                {
                    foreach (string file in files)
                    {
                        token.ThrowIfCancellationRequested();
                        SafeFileSystem.EnsureNoReparsePoints(file);
                        // FileShare.Delete lets the later File.Delete succeed while these handles
                        // are still open.
                        locks.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Delete));
                    }
                    foreach (string file in files)
                    {
                        token.ThrowIfCancellationRequested();
                        SafeFileSystem.EnsureNoReparsePoints(file);
                        FileAttributes attributes = File.GetAttributes(file);
                        try
                        {
                            // Read-only is cleared so the delete can proceed. If the file
                            // survives, the finally restores its attributes.
                            File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                            File.Delete(file);
                        }
                        finally
                        {
                            if (File.Exists(file)) File.SetAttributes(file, attributes);
                        }
                    }
                }
                finally
                {
                    foreach (FileStream item in locks) item.Dispose();
                }
                // Reversed so the payload subfolder is removed before its parent.
                foreach (string path in paths.AsEnumerable().Reverse()) DeleteIfEmpty(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException)
            {
                Trace.TraceWarning("Self-update cleanup deferred for {0}: {1}", directory, exception.Message);
            }
        }

        /// <summary>
        /// Accepts only a folder directly inside &lt;install&gt;\.selfupdate\staging with a
        /// stage-pattern name. It then rejects reparse points in the folder's path and in its owner
        /// file's path.
        /// </summary>
        private static void ValidateStage(string installDirectory, string stage)
        {
            string expectedParent = Path.Combine(Path.GetFullPath(installDirectory), ".selfupdate", "staging").TrimEnd('\\');
            string fullStage = Path.GetFullPath(stage).TrimEnd('\\');
            if (!string.Equals(Path.GetDirectoryName(fullStage), expectedParent, StringComparison.OrdinalIgnoreCase) || !StageName.IsMatch(Path.GetFileName(fullStage)))
                throw new InvalidDataException("Unrecognized self-update staging path.");
            SafeFileSystem.EnsureNoReparsePoints(fullStage);
            SafeFileSystem.EnsureNoReparsePoints(Path.Combine(fullStage, OwnerFile));
        }

        /// <summary>
        /// Looks for running RaldaRa.SelfUpdater processes whose executable lies under this
        /// install's staging folder. A process that exits during the check is skipped. One whose
        /// module cannot be read counts as active, so cleanup backs off.
        /// </summary>
        private static bool HasActiveHelper(string installDirectory)
        {
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(HelperName)))
                using (process)
                {
                    try { if (!process.HasExited && IsHelperPath(installDirectory, process.MainModule.FileName)) return true; }
                    catch (InvalidOperationException) { continue; }
                    catch (System.ComponentModel.Win32Exception) { return true; }
                }
            return false;
        }

        /// <summary>
        /// Accepts the helper's file name at any depth under the staging folder. The trailing
        /// separator keeps a sibling such as staging2 from matching.
        /// </summary>
        private static bool IsHelperPath(string installDirectory, string path)
        {
            string directory = Path.Combine(Path.GetFullPath(installDirectory), ".selfupdate", "staging") + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(directory, StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileName(path), HelperName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces the same upper-case hex form as Program.ComputeSha256.
        /// </summary>
        private static string GetHash(string path)
        {
            SafeFileSystem.EnsureNoReparsePoints(path);
            using (var input = File.OpenRead(path)) using (SHA256 sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(input)).Replace("-", "");
        }

        /// <summary>
        /// Removes the folder only when it has no entries; a missing folder is ignored.
        /// </summary>
        private static void DeleteIfEmpty(string directory)
        {
            SafeFileSystem.EnsureNoReparsePoints(directory);
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory, false);
        }

        /// <summary>
        /// Appends to .selfupdate\selfupdate.log only if the .selfupdate folder exists, and ignores
        /// IO, access and reparse-point errors.
        /// </summary>
        private static void Log(string root, string message)
        {
            try
            {
                string log = Path.Combine(root, ".selfupdate", "selfupdate.log"); SafeFileSystem.EnsureNoReparsePoints(log);
                if (Directory.Exists(Path.GetDirectoryName(log))) File.AppendAllText(log, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (InvalidDataException)
            {
            }
        }
    }
}
