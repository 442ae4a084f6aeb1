/*
 * Lets the updater skip rehashing files whose size and last write time are unchanged since they
 * last passed verification, and keeps these results in one XML file per install root under the
 * local application data folder. Callers Load a cache for a root, ask TryAccept before hashing a
 * file, call MarkValid after a hash checks out or Remove when it does not, and then call Save.
 * Save writes only if an entry changed. Loading, accepting, marking and saving all swallow their
 * exceptions, so a broken cache file only costs a rehash.
 */
using Updater.DataContractModels;

using System.Collections.Generic;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


namespace Updater.UtilsClasses
{
	/// <summary>
	/// Cache of file verification results.
	/// Keeps the size, hash and last write time of files that were verified,
	/// so unchanged files are not hashed on every launch.
	/// </summary>
	public sealed class FileVerificationCache
	{
		/// <summary>
		/// Keyed by the relative path from GetKey, with keys compared without regard to case.
		/// </summary>
		private readonly Dictionary<string, FileVerificationCacheEntry> _entries;
		private readonly string _cachePath;
		/// <summary>
		/// MarkValid sets this, and so does a Remove that deletes an entry; Save clears it only
		/// after a successful write.
		/// </summary>
		private bool _dirty;

		private FileVerificationCache(string cachePath, IEnumerable<FileVerificationCacheEntry> entries)
		{
			_cachePath = cachePath;
			// Entries with blank keys are dropped, and when keys differ only in case the last one
			// read wins.
			_entries = entries
				.Where(e => !string.IsNullOrWhiteSpace(e.Key))
				.GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
		}

		public static FileVerificationCache Load(string rootPath)
		{
			var cachePath = GetCachePath(rootPath);
			// Any exception while opening or deserializing gives an empty cache, so every file is
			// simply hashed again.
			try
			{
				if (!File.Exists(cachePath))
					return new FileVerificationCache(cachePath, Enumerable.Empty<FileVerificationCacheEntry>());

				using var stream = File.OpenRead(cachePath);
				// DTD processing is prohibited and no resolver is set, so the XML cannot pull in
				// external content.
				using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
				var serializer = new XmlSerializer(typeof(FileVerificationCacheStore));
				var store = (FileVerificationCacheStore)serializer.Deserialize(reader);
				return new FileVerificationCache(cachePath, store?.Entries ?? new List<FileVerificationCacheEntry>());
			}
			catch
			{
				return new FileVerificationCache(cachePath, Enumerable.Empty<FileVerificationCacheEntry>());
			}
		}

		public bool TryAccept(string rootPath, FileModel file)
		{
			if (file == null || !file.CheckHash)
				return false;

			try
			{
				var fullPath = GetFullPath(rootPath, file);
				var info = new FileInfo(fullPath);
				// The size on disk is compared before the lookup, so a file that has grown or
				// shrunk is rejected at once.
				if (!info.Exists || info.Length != file.Size)
					return false;

				var key = GetKey(file);
				if (!_entries.TryGetValue(key, out var entry))
					return false;

				// A hit needs the size, the exact write tick and the expected hash to match; a new
				// manifest hash misses even for an untouched file.
				return entry.Size == file.Size
					&& entry.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks
					&& string.Equals(entry.Hash ?? string.Empty, file.Hash ?? string.Empty, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		public void MarkValid(string rootPath, FileModel file)
		{
			if (file == null || !file.CheckHash)
				return;

			try
			{
				var fullPath = GetFullPath(rootPath, file);
				var info = new FileInfo(fullPath);
				if (!info.Exists || info.Length != file.Size)
					return;

				// Any existing entry is replaced, and the current write time is stored, so the
				// file is accepted only until it is modified again.
				_entries[GetKey(file)] = new FileVerificationCacheEntry
				{
					Key = GetKey(file),
					Size = file.Size,
					Hash = file.Hash ?? string.Empty,
					LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
				};
				_dirty = true;
			}
			catch
			{
				// Cache failures should never interrupt updater verification.
			}
		}

		/// <summary>
		/// Unlike the other methods, this does not check CheckHash, so any file's entry can be
		/// dropped.
		/// </summary>
		public void Remove(FileModel file)
		{
			if (file == null)
				return;

			if (_entries.Remove(GetKey(file)))
				_dirty = true;
		}

		public void Save()
		{
			if (!_dirty)
				return;

			try
			{
				var directory = Path.GetDirectoryName(_cachePath);
				if (!string.IsNullOrEmpty(directory))
					Directory.CreateDirectory(directory);

				// Sorting by key makes the written file independent of dictionary order.
				var store = new FileVerificationCacheStore
				{
					Entries = _entries.Values.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList()
				};

				// If writing throws, _dirty stays set, so a later Save tries again.
				using (var stream = File.Create(_cachePath))
				{
					var serializer = new XmlSerializer(typeof(FileVerificationCacheStore));
					serializer.Serialize(stream, store);
				}
				_dirty = false;
			}
			catch
			{
				// Cache failures should never interrupt updater verification.
			}
		}

		private static string GetCachePath(string rootPath)
		{
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			return Path.Combine(appData, "RaldaRa", "file-check-cache", GetRootKey(rootPath) + ".xml");
		}

		/// <summary>
		/// The per-root file name key, shared with LocalPatchState.
		/// </summary>
		internal static string GetRootKey(string rootPath)
		{
			// Example: "c:\game\" and "C:\Game" both normalize to "C:\GAME" and share one cache
			// file.
			var normalizedRoot = Path.GetFullPath(rootPath ?? string.Empty)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				.ToUpperInvariant();
			return ComputeSha256(normalizedRoot);
		}

		private static string GetFullPath(string rootPath, FileModel file)
		{
			return UpdateUtils.GetFilePath(rootPath, file);
		}

		private static string GetKey(FileModel file)
		{
			// Example: SavePath "Data/" and Name "A.pak" give "data\a.pak" on Windows; a leading
			// separator is trimmed, so "\data\a.pak" matches too.
			return Path.Combine(file.SavePath ?? string.Empty, file.Name ?? string.Empty)
				.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
				.TrimStart(Path.DirectorySeparatorChar)
				.ToLowerInvariant();
		}

		private static string ComputeSha256(string value)
		{
			using var sha256 = SHA256.Create();
			var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
			// Gives 64 lowercase hex characters that can be used directly as a file name.
			return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
		}
	}

	[XmlRoot("FileVerificationCache")]
	public sealed class FileVerificationCacheStore
	{
		public List<FileVerificationCacheEntry> Entries { get; set; } = new List<FileVerificationCacheEntry>();
	}

	public sealed class FileVerificationCacheEntry
	{
		public string Key { get; set; } = string.Empty;
		public long Size { get; set; }
		public string Hash { get; set; } = string.Empty;
		public long LastWriteUtcTicks { get; set; }
	}
}
