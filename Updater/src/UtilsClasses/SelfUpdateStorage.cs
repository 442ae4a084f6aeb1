/*
 * Manages the .selfupdate directory of an install, holding staging folders named by StageName and
 * backup folders named by BackupName. A staging process marks its stage with MarkStageActive and
 * MarkStageFinished, which write an owner record that IsStageActive reads later. Cleanup runs
 * under a per-install named mutex and does nothing while a helper process runs from staging. It
 * deletes inactive stages and, only when no stage is active, keeps a single backup through
 * RetainPreviousVersion. Deletion goes through IsOwnedDirectory's whitelist of expected entries,
 * and IO failures are logged or traced and deferred instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Updater.UtilsClasses
{
	public static class SelfUpdateStorage
	{
		const string LauncherName = "RaldaRa.exe";
		const string HelperName = "RaldaRa.SelfUpdater.exe";
		const string OwnerFile = ".raldara-owner";
		const string OwnedFile = ".raldara-owned";
		const string BackupHashFile = LauncherName + ".sha256";

		public static void MarkStageActive(string installDirectory, string stage)
		{
			ValidateStage(installDirectory, stage);
			// The owner record is "processId:startTicks" using the UTC start time, for example
			// "1234:5678". IsStageActive treats it as active only while a live process with that
			// id has the same start time, so a reused id does not count.
			using (var process = Process.GetCurrentProcess())
				File.WriteAllText(Path.Combine(stage, OwnerFile),
					process.Id.ToString(CultureInfo.InvariantCulture) + ":" + process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
		}

		public static void MarkStageFinished(string installDirectory, string stage)
		{
			ValidateStage(installDirectory, stage);
			// The value "0" marks the stage inactive, so Cleanup may delete it.
			File.WriteAllText(Path.Combine(stage, OwnerFile), "0");
		}

		public static void RecordBackupHash(string launcherBackup)
		{
			SafeFileSystem.EnsureNoReparsePoints(launcherBackup);
			// RetainPreviousVersion reads this back as BackupHashFile inside a backup directory,
			// so the names match when launcherBackup is the LauncherName file there. The stored
			// value is GetHash's uppercase hex.
			var hashPath = launcherBackup + ".sha256";
			SafeFileSystem.EnsureNoReparsePoints(hashPath);
			File.WriteAllText(hashPath, GetHash(launcherBackup));
		}

		public static void WaitForHelperExit(string installDirectory, string[] arguments, CancellationToken token)
		{
			// Uses the first "--self-update-helper-pid" that is followed by a positive integer,
			// and a flag at the very end of the array has no value and is never read.
			for (var index = 0; index + 1 < arguments.Length; index++)
			{
				int processId;
				if (arguments[index] == "--self-update-helper-pid" &&
					int.TryParse(arguments[index + 1], out processId) && processId > 0)
				{
					try
					{
						using (var process = Process.GetProcessById(processId))
						{
							// A process id that does not belong to a helper in this install's
							// staging area is not waited on.
							if (!IsHelperPath(installDirectory, process.MainModule.FileName))
								break;
							// Polls every 100 ms for at most 15 s and checks cancellation on each
							// poll. A process that is gone, has exited or cannot be inspected ends
							// the wait through the catches below.
							var deadline = DateTime.UtcNow.AddSeconds(15);
							while (!process.WaitForExit(100) && DateTime.UtcNow < deadline)
								token.ThrowIfCancellationRequested();
						}
					}
					catch (ArgumentException)
					{
					}
					catch (InvalidOperationException)
					{
					}
					catch (Win32Exception)
					{
					}
					return;
				}
			}
		}

		public static void Cleanup(string installDirectory, CancellationToken token = default(CancellationToken))
		{
			var acquired = false;
			Mutex cleanupMutex = null;
			try
			{
				token.ThrowIfCancellationRequested();
				var root = Path.GetFullPath(installDirectory).TrimEnd('\\', '/');
				var selfUpdate = Path.Combine(root, ".selfupdate");
				SafeFileSystem.EnsureNoReparsePoints(selfUpdate);
				// Nothing is done without a .selfupdate directory or a launcher at the root, or
				// when the install is a drive root. For example, "C:\" trims to "C:", which equals
				// its own trimmed path root.
				if (!Directory.Exists(selfUpdate) || !File.Exists(Path.Combine(root, LauncherName)) ||
					string.Equals(root, Path.GetPathRoot(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
					return;
				using (var sha = SHA256.Create())
				{
					// The mutex name comes from the SHA-256 of the uppercased full path, so
					// differently cased spellings of one install share a mutex.
					var canonicalPath = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-", string.Empty);
					cleanupMutex = new Mutex(false, "Local\\RaldaRaSelfUpdateCleanup_" + canonicalPath);
				}
				try
				{
					// WaitOne(0) does not block, so if another process holds the mutex this run
					// just returns. An abandoned mutex counts as acquired.
					acquired = cleanupMutex.WaitOne(0);
				}
				catch (AbandonedMutexException)
				{
					acquired = true;
				}
				if (!acquired || HasActiveHelper(root))
					return;

				var staging = Path.Combine(selfUpdate, "staging");
				SafeFileSystem.EnsureNoReparsePoints(staging);
				var activeStage = false;
				if (Directory.Exists(staging))
				{
					foreach (var stage in Directory.GetDirectories(staging))
					{
						token.ThrowIfCancellationRequested();
						if (!StageName.IsMatch(Path.GetFileName(stage)))
							continue;
						SafeFileSystem.EnsureNoReparsePoints(stage);
						// Any active stage stops the backup pruning below. Inactive stages are
						// deleted only if their contents pass the ownership whitelist.
						if (IsStageActive(stage))
							activeStage = true;
						else
							TryDeleteDirectory(stage, true, token);
					}
					DeleteIfEmpty(staging);
				}

				if (!activeStage)
					RetainPreviousVersion(root, token);
				DeleteIfEmpty(selfUpdate);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
			{
				// Only IO, access and InvalidDataException failures, such as a reparse point
				// found, are logged and swallowed. Cancellation propagates, and other exception
				// types are not caught.
				Log(installDirectory, "Self-update cleanup deferred: " + ex.Message);
			}
			finally
			{
				// Releases only when this call owns the mutex, since ReleaseMutex from a non-owner
				// throws.
				if (acquired)
					cleanupMutex.ReleaseMutex();
				cleanupMutex?.Dispose();
			}
		}

		static void RetainPreviousVersion(string root, CancellationToken token)
		{
			var backups = Path.Combine(root, ".selfupdate", "backup");
			SafeFileSystem.EnsureNoReparsePoints(backups);
			if (!Directory.Exists(backups))
				return;
			var currentHash = GetHash(Path.Combine(root, LauncherName));
			var ownedBackups = new List<string>();
			var restorableBackups = new List<KeyValuePair<string, string>>();
			// Sorts newest first by the 14-digit prefix, which orders correctly as an ordinal
			// string because it has fixed width. Ties are broken by creation time, then by name.
			foreach (var backup in Directory.GetDirectories(backups)
						 .Where(path => BackupName.IsMatch(Path.GetFileName(path)))
						 .OrderByDescending(path => Path.GetFileName(path).Substring(0, 14), StringComparer.Ordinal)
						 .ThenByDescending(Directory.GetCreationTimeUtc)
						 .ThenByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
			{
				token.ThrowIfCancellationRequested();
				// Folders that fail the whitelist are neither counted nor deleted.
				if (!BackupName.IsMatch(Path.GetFileName(backup)) || !IsOwnedDirectory(backup, false))
					continue;
				ownedBackups.Add(backup);
				var launcher = Path.Combine(backup, LauncherName);
				if (!File.Exists(launcher))
					continue;
				// A backup launcher must be at least two bytes long and start with the "MZ"
				// executable header to be restorable.
				using (var stream = File.OpenRead(launcher))
					if (stream.Length < 2 || stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')
						continue;
				var hash = GetHash(launcher);
				var recordedHash = Path.Combine(backup, BackupHashFile);
				// A backup is restorable when it has no hash file, or when a hash file of at most
				// 128 bytes matches. A larger hash file is not read and disqualifies the backup.
				if (!File.Exists(recordedHash) || (new FileInfo(recordedHash).Length <= 128 &&
					string.Equals(hash, File.ReadAllText(recordedHash).Trim(), StringComparison.OrdinalIgnoreCase)))
					restorableBackups.Add(new KeyValuePair<string, string>(backup, hash));
			}

			// Prefers the newest backup that differs from the current launcher and falls back to
			// the newest restorable one. If A is newest and identical to the current launcher and
			// B is older and different, B is kept and A deleted.
			var retained = restorableBackups.FirstOrDefault(entry =>
				!string.Equals(entry.Value, currentHash, StringComparison.OrdinalIgnoreCase)).Key;
			if (retained == null)
				retained = restorableBackups.FirstOrDefault().Key;
			// With no restorable backup nothing is deleted. Otherwise every other owned backup is
			// deleted, including unrestorable ones.
			if (retained != null)
			{
				foreach (var backup in ownedBackups)
					if (!string.Equals(backup, retained, StringComparison.OrdinalIgnoreCase))
						TryDeleteDirectory(backup, false, token);
			}
			DeleteIfEmpty(backups);
		}

		static bool IsStageActive(string stage)
		{
			var owner = Path.Combine(stage, OwnerFile);
			SafeFileSystem.EnsureNoReparsePoints(owner);
			if (File.Exists(owner))
			{
				// Unreadable states count as active: an oversized or malformed record, or a
				// process whose details throw Win32Exception. A process that is missing or has
				// exited counts as inactive.
				if (new FileInfo(owner).Length > 128)
					return true;
				var value = File.ReadAllText(owner).Trim();
				if (value == "0")
					return false;
				var fields = value.Split(':');
				int processId;
				long startTicks;
				if (fields.Length != 2 || !int.TryParse(fields[0], out processId) || processId <= 0 ||
					!long.TryParse(fields[1], out startTicks))
					return true;
				try
				{
					using (var process = Process.GetProcessById(processId))
						return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks;
				}
				catch (ArgumentException)
				{
					return false;
				}
				catch (InvalidOperationException)
				{
					return false;
				}
				catch (Win32Exception)
				{
					return true;
				}
			}

			// Without an owner record, a stage is active only if it holds a .zip or a non-helper
			// .exe and was created less than a day ago.
			return Directory.GetFiles(stage).Any(path =>
				string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase) ||
				(string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) &&
				 !string.Equals(Path.GetFileName(path), HelperName, StringComparison.OrdinalIgnoreCase))) &&
				DateTime.UtcNow - Directory.GetCreationTimeUtc(stage) < TimeSpan.FromDays(1);
		}

		/// <summary>
		/// Returns true only if every entry is an expected file. staging=true also allows helper,
		/// marker, .zip and payload_&lt;32 hex&gt;.exe files, plus one "payload" subfolder that is
		/// itself checked as non-staging. Any other subfolder fails, and a reparse point throws.
		/// </summary>
		static bool IsOwnedDirectory(string directory, bool staging)
		{
			SafeFileSystem.EnsureNoReparsePoints(directory);
			foreach (var entry in Directory.GetFileSystemEntries(directory))
			{
				SafeFileSystem.EnsureNoReparsePoints(entry);
				var name = Path.GetFileName(entry);
				if (Directory.Exists(entry))
				{
					if (!staging || name != "payload" || !IsOwnedDirectory(entry, false))
						return false;
					continue;
				}
				if (name == LauncherName || name == LauncherName + ".config" || name == BackupHashFile ||
					(staging && (name == HelperName || name == HelperName + ".config" ||
						name == OwnedFile || name == OwnerFile || string.Equals(Path.GetExtension(name), ".zip", StringComparison.OrdinalIgnoreCase) ||
						Regex.IsMatch(name, "\\Apayload_[0-9a-f]{32}\\.exe\\z", RegexOptions.IgnoreCase))) ||
					Regex.IsMatch(name, "\\A" + Regex.Escape(LauncherName) + "\\.[0-9a-f]{32}\\.tmp\\z", RegexOptions.IgnoreCase))
					continue;
				return false;
			}
			return true;
		}

		static void TryDeleteDirectory(string directory, bool staging, CancellationToken token)
		{
			try
			{
				if (!IsOwnedDirectory(directory, staging))
					return;
				var paths = new List<string> { directory };
				if (staging && Directory.Exists(Path.Combine(directory, "payload")))
					paths.Add(Path.Combine(directory, "payload"));
				var files = paths.SelectMany(Directory.GetFiles).ToArray();
				var locks = new List<FileStream>();
				try
				{
					foreach (var file in files)
					{
						token.ThrowIfCancellationRequested();
						SafeFileSystem.EnsureNoReparsePoints(file);
						// Every file is opened first with only FileShare.Delete, so if any one
						// cannot be opened, nothing is deleted. The handles stay open during
						// deletion and keep other processes from opening the files to read or
						// write.
						locks.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Delete));
					}
					foreach (var file in files)
					{
						token.ThrowIfCancellationRequested();
						SafeFileSystem.EnsureNoReparsePoints(file);
						var attributes = File.GetAttributes(file);
						try
						{
							// ReadOnly is cleared for the delete and put back if the file is still
							// there.
							File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
							File.Delete(file);
						}
						finally
						{
							if (File.Exists(file))
								File.SetAttributes(file, attributes);
						}
					}
				}
				finally
				{
					foreach (var stream in locks)
						stream.Dispose();
				}
				// Runs after the handles are closed, and payload is tried before its parent so the
				// parent can become empty.
				foreach (var path in paths.AsEnumerable().Reverse())
					DeleteIfEmpty(path);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
			{
				// Failures are traced and skipped so Cleanup goes on with the other folders, and
				// cancellation is not caught.
				Trace.TraceWarning("Self-update cleanup deferred for {0}: {1}", directory, ex.Message);
			}
		}

		static void ValidateStage(string installDirectory, string stage)
		{
			// Accepts only a direct child of <install>\.selfupdate\staging whose name matches
			// StageName, such as v3_12345678901234.
			var stagingRoot = Path.Combine(Path.GetFullPath(installDirectory), ".selfupdate", "staging").TrimEnd('\\');
			var fullStage = Path.GetFullPath(stage).TrimEnd('\\');
			if (!string.Equals(Path.GetDirectoryName(fullStage), stagingRoot, StringComparison.OrdinalIgnoreCase) ||
				!StageName.IsMatch(Path.GetFileName(fullStage)))
				throw new InvalidDataException("Unrecognized self-update staging path.");
			SafeFileSystem.EnsureNoReparsePoints(fullStage);
			SafeFileSystem.EnsureNoReparsePoints(Path.Combine(fullStage, OwnerFile));
		}

		static bool HasActiveHelper(string installDirectory)
		{
			// A same-named process counts if its executable sits under this install's staging
			// root. A process whose module path cannot be read is assumed to be a helper.
			foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(HelperName)))
			using (process)
			{
				try
				{
					if (!process.HasExited && IsHelperPath(installDirectory, process.MainModule.FileName))
						return true;
				}
				catch (InvalidOperationException)
				{
				}
				catch (Win32Exception)
				{
					return true;
				}
			}
			return false;
		}

		static bool IsHelperPath(string installDirectory, string path)
		{
			var stagingRoot = Path.Combine(Path.GetFullPath(installDirectory), ".selfupdate", "staging");
			// Matches at any depth below staging, as long as the file name equals HelperName.
			return Path.GetFullPath(path).StartsWith(stagingRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(Path.GetFileName(path), HelperName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns the SHA-256 as 64 uppercase hex characters, and callers compare it with other
		/// hashes case-insensitively.
		/// </summary>
		static string GetHash(string path)
		{
			SafeFileSystem.EnsureNoReparsePoints(path);
			using (var stream = File.OpenRead(path))
			using (var sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
		}

		static void DeleteIfEmpty(string directory)
		{
			SafeFileSystem.EnsureNoReparsePoints(directory);
			// A non-recursive delete that runs only when the directory is already empty.
			if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
				Directory.Delete(directory, false);
		}

		static void Log(string root, string message)
		{
			try
			{
				var log = Path.Combine(root, ".selfupdate", "selfupdate.log");
				SafeFileSystem.EnsureNoReparsePoints(log);
				// Writes only when .selfupdate exists and stamps each line with an ISO 8601 UTC
				// time. IO, access and path-check errors are swallowed.
				if (Directory.Exists(Path.GetDirectoryName(log)))
					File.AppendAllText(log, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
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

		/// <summary>
		/// Backup folders are 14 digits with an optional _ and 32-hex suffix, and staging folders
		/// add a "v&lt;number&gt;_" prefix.
		/// </summary>
		static readonly Regex BackupName = new Regex(@"\A\d{14}(?:_[0-9a-f]{32})?\z", RegexOptions.IgnoreCase);
		static readonly Regex StageName = new Regex(@"\Av\d+_\d{14}(?:_[0-9a-f]{32})?\z", RegexOptions.IgnoreCase);
	}
}
