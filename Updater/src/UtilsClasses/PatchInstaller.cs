/*
 * Unpacks a downloaded single-entry ZIP into a temporary file beside the target and checks it
 * against the manifest's name, size and XxHash64 value. It then moves the file into place through
 * SafeFileSystem.CommitFile. Pause and cancellation are honoured between 80 KB copy chunks and
 * during hashing. Once the temporary file exists, its removal is attempted on every exit, and
 * after a successful commit that removal finds nothing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Updater.DataContractModels;
using Updater.HashCalc;

namespace Updater.UtilsClasses
{
	public static class PatchInstaller
	{
		public static void Install(string archivePath, string root, FileModel file, CancellationToken token, Action<CancellationToken> waitIfPaused = null)
		{
			var target = UpdateUtils.GetFilePath(root, file);
			var stageDirectory = Path.GetDirectoryName(target);
			// Staging in the target's own directory keeps the final move or replace on the same
			// volume. The random name makes a clash with an earlier leftover, which would make
			// CreateNew throw, unlikely.
			var temporary = Path.Combine(stageDirectory, ".sg-" + Guid.NewGuid().ToString("N") + ".tmp");
			var commitMayHaveStarted = false;
			try
			{
				using (var source = File.OpenRead(archivePath))
				using (var archive = new ZipArchive(source, ZipArchiveMode.Read, false, Encoding.UTF8))
				{
					if (archive.Entries.Count != 1)
						throw new InvalidDataException("A patch archive must contain exactly one manifest file: " + file.Name);
					var entry = archive.Entries[0];
					// The entry name is compared case-insensitively, and its declared uncompressed
					// length must equal the manifest size before anything is written.
					if (!string.Equals(entry.FullName, file.Name, StringComparison.OrdinalIgnoreCase) || entry.Length != file.Size)
						throw new InvalidDataException("Patch archive does not match the manifest: " + file.Name);

					Directory.CreateDirectory(Path.GetDirectoryName(target));
					using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					{
						// This is set only after CreateNew succeeds, so the finally block never
						// deletes a file this call did not create.
						commitMayHaveStarted = true;
						using (var input = entry.Open())
						{
							var buffer = new byte[81920];
							long written = 0;
							while (true)
							{
								if (waitIfPaused != null)
									waitIfPaused(token);
								token.ThrowIfCancellationRequested();
								var read = input.Read(buffer, 0, buffer.Length);
								if (read == 0)
									break;
								// Stops an entry that yields more bytes than the manifest size
								// before the extra bytes are written.
								if (read > file.Size - written)
									throw new InvalidDataException("Unpacked file exceeds its manifest size: " + file.Name);
								output.Write(buffer, 0, read);
								written += read;
							}
							if (written != file.Size)
								throw new InvalidDataException("Incomplete patch file: " + file.Name);
							// Flush(true) pushes the data to disk before hashing and committing.
							output.Flush(true);
						}
					}
				}

				var actualHash = new XxHash64().Get(temporary, token, waitIfPaused);
				if (!string.Equals(actualHash, file.Hash, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Patch file hash mismatch: " + file.Name);

				SafeFileSystem.CommitFile(temporary, UpdateUtils.GetFilePath(root, file), token);
			}
			finally
			{
				if (commitMayHaveStarted)
					SafeFileSystem.DeleteOwnedFile(temporary);
			}
		}
	}
}
