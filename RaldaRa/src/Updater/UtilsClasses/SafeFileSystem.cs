/*
 * Validates client-relative paths and guards file operations against symbolic links and junctions.
 * ValidateRelativePath rejects rooted paths and unsafe segments, and GetChildPath also checks that
 * the combined path stays under its root. EnsureNoReparsePoints walks from a path up to its drive
 * root, checking each existing part. CommitFile and DeleteOwnedFile run that check before they
 * move, replace or delete a file.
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
        /// allowEmpty accepts only null or an empty string, so whitespace-only input is still
        /// rejected. Forward slashes become backslashes: "data/maps/a.bin" returns data\maps\a.bin.
        /// </summary>
        public static string ValidateRelativePath(string path, bool allowEmpty = false)
        {
            if (string.IsNullOrEmpty(path) && allowEmpty) return string.Empty;
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
                throw new InvalidDataException("Expected a client-relative path: " + path);

            string value = path.Replace('/', '\\');
            // Empty segments, from a doubled separator or a trailing slash, fail the whitespace
            // check.
            foreach (string segment in value.Split('\\'))
            {
                // Device names are matched on the part before the first dot, so "nul.txt" and
                // "COM1.log" are rejected just like "NUL".
                string root = segment.Split('.')[0];
                if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".." ||
                    segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal) ||
                    segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    string.Equals(segment, ".git", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(segment, ".selfupdate", StringComparison.OrdinalIgnoreCase) ||
                    Regex.IsMatch(root, @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    throw new InvalidDataException("Unsafe client path: " + path);
            }

            return value;
        }

        public static string GetChildPath(string root, string relativePath)
        {
            string validated = ValidateRelativePath(relativePath);
            // The appended separator stops a sibling such as C:\Game2 from passing the prefix
            // check for the root C:\Game.
            string fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string result = Path.GetFullPath(Path.Combine(fullRoot, validated));
            // GetFullPath has already resolved the combined path, so the comparison is made
            // against where it really points.
            if (!result.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path is outside the client: " + relativePath);

            EnsureNoReparsePoints(result);
            return result;
        }

        /// <summary>
        /// Checks the path and each ancestor up to the drive root, where GetDirectoryName returns
        /// null and ends the loop. Parts that do not exist are skipped, so a path not yet created
        /// passes as long as its existing ancestors are not reparse points.
        /// </summary>
        public static void EnsureNoReparsePoints(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        throw new InvalidDataException("Symbolic links and junctions cannot be updated: " + current);
                    }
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

        /// <summary>
        /// Moves stagedPath onto targetPath, or swaps it in with File.Replace when the target
        /// exists. No backup copy of the old target is kept.
        /// </summary>
        public static void CommitFile(string stagedPath, string targetPath, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            EnsureNoReparsePoints(stagedPath);
            EnsureNoReparsePoints(targetPath);

            if (!File.Exists(targetPath))
            {
                File.Move(stagedPath, targetPath);
                return;
            }

            FileAttributes existingAttributes = File.GetAttributes(targetPath);
            try
            {
                // Read-only is cleared for the replace. The finally then puts the old target's
                // attributes, read-only included, onto whatever file is now at that path.
                File.SetAttributes(targetPath, existingAttributes & ~FileAttributes.ReadOnly);
                token.ThrowIfCancellationRequested();
                File.Replace(stagedPath, targetPath, null);
            }
            finally
            {
                if (File.Exists(targetPath)) File.SetAttributes(targetPath, existingAttributes);
            }
        }

        /// <summary>
        /// Deletes whatever file is at path, if any; callers decide what counts as owned. IO,
        /// access and reparse-point errors are ignored, so a failed delete silently leaves the file
        /// in place.
        /// </summary>
        public static void DeleteOwnedFile(string path)
        {
            try
            {
                EnsureNoReparsePoints(path);
                if (File.Exists(path)) File.Delete(path);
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
