/*
 * Path checks and file operations that keep the updater's writes inside a client directory.
 * ValidateRelativePath rejects unsafe relative paths, and GetChildPath resolves one under a root
 * and confirms it stays there. Most methods first call EnsureNoReparsePoints, which refuses a path
 * if any existing part of it is a symbolic link or junction. CommitFile installs a staged file,
 * and DeleteOwnedFile removes one on a best-effort basis.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Updater.UtilsClasses
{
	public static class SafeFileSystem
	{
		/// <summary>
		/// Returns the path with forward slashes turned into backslashes, so "data/sub/a.txt"
		/// becomes "data\sub\a.txt". Null or empty input returns empty only when allowEmpty is set,
		/// and otherwise it throws like any other rejected input.
		/// </summary>
		public static string ValidateRelativePath(string path, bool allowEmpty = false)
		{
			if (string.IsNullOrEmpty(path) && allowEmpty)
				return string.Empty;
			if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
				throw new InvalidDataException("Expected a client-relative path: " + path);

			var normalized = path.Replace('/', '\\');
			var segments = normalized.Split(new[] { '\\' });
			foreach (var segment in segments)
			{
				// Device names are checked on the part before the first dot, so "nul.txt" and
				// "COM1.log" are rejected as well as "NUL". Empty segments from doubled or
				// trailing separators fail the whitespace test.
				var reservedName = segment.Split(new[] { '.' })[0];
				if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".." ||
					segment.EndsWith(".", StringComparison.Ordinal) ||
					segment.EndsWith(" ", StringComparison.Ordinal) ||
					segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
					string.Equals(segment, ".git", StringComparison.OrdinalIgnoreCase) ||
					string.Equals(segment, ".selfupdate", StringComparison.OrdinalIgnoreCase) ||
					Regex.IsMatch(reservedName, "^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$",
						RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
					throw new InvalidDataException("Unsafe client path: " + path);
			}
			return normalized;
		}

		public static string GetChildPath(string root, string relativePath)
		{
			var safeRelativePath = ValidateRelativePath(relativePath);
			var fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
			// Appending the separator keeps a sibling such as C:\Game2 from passing the prefix
			// test for root C:\Game.
			var rootPrefix = fullRoot + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(Path.Combine(rootPrefix, safeRelativePath));
			if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Path is outside the client: " + relativePath);
			EnsureNoReparsePoints(fullPath);
			return fullPath;
		}

		public static void EnsureNoReparsePoints(string path)
		{
			var current = Path.GetFullPath(path);
			// Walks from the full path up through each parent, and GetDirectoryName returns null
			// past the drive root, which ends the loop. Parts that do not exist yet are skipped,
			// so a path to a file about to be created passes.
			while (!string.IsNullOrEmpty(current))
			{
				try
				{
					if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
						throw new InvalidDataException("Symbolic links and junctions cannot be updated: " + current);
				}
				catch (FileNotFoundException)
				{
				}
				catch (DirectoryNotFoundException)
				{
				}
				current = Path.GetDirectoryName(current);
			}
		}

		public static void CommitFile(string stagedPath, string targetPath, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			EnsureNoReparsePoints(stagedPath);
			EnsureNoReparsePoints(targetPath);
			// A new target is moved into place. An existing target is replaced after ReadOnly is
			// cleared, and its recorded attributes are restored afterwards, even if the replace
			// throws.
			if (!File.Exists(targetPath))
				File.Move(stagedPath, targetPath);
			else
			{
				var targetAttributes = File.GetAttributes(targetPath);
				try
				{
					File.SetAttributes(targetPath, targetAttributes & ~FileAttributes.ReadOnly);
					token.ThrowIfCancellationRequested();
					File.Replace(stagedPath, targetPath, null);
				}
				finally
				{
					if (File.Exists(targetPath))
						File.SetAttributes(targetPath, targetAttributes);
				}
			}
		}

		public static void DeleteOwnedFile(string path)
		{
			// Errors of the three caught types are swallowed, including the InvalidDataException
			// for a reparse point. So a call from a finally block does not replace an exception
			// already in flight.
			try
			{
				EnsureNoReparsePoints(path);
				if (File.Exists(path))
					File.Delete(path);
			}
			catch (IOException)
			{
			}
			catch (InvalidDataException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}
}
