using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Updater.DataContractModels;
using Updater.HashCalc;
using Updater.Models;

namespace Updater.UtilsClasses
{
    public static class UpdateUtils
    {
        private static readonly string[] LauncherFiles = { "RaldaRa.exe", "RaldaRa.exe.config" };

        /// <summary>
        /// Every file of the manifest tree, each with SavePath set to its folder path below the
        /// root (empty for root files). The root folder, named rootName, is not part of the path.
        /// Both update types list the whole tree; they differ in how IsFileBroken checks a file.
        /// </summary>
        public static List<FileModel> GetAllFileInfos(FolderModel folder, UpdateTypes type, string rootName)
        {
            var files = new List<FileModel>();
            if (folder != null)
                Collect(folder, folder.Name == rootName ? string.Empty : folder.Name, files);
            return files;
        }

        private static void Collect(FolderModel folder, string savePath, List<FileModel> files)
        {
            foreach (var file in folder.Files ?? new List<FileModel>())
            {
                file.SavePath = savePath;
                files.Add(file);
            }

            foreach (var child in folder.Folders ?? new List<FolderModel>())
                Collect(child, JoinSavePath(savePath, child.Name), files);
        }

        private static string JoinSavePath(string savePath, string name)
        {
            return string.IsNullOrEmpty(savePath) ? name : savePath + "\\" + name;
        }

        /// <summary>
        /// The file's full path under the root; a path that leaves the root, or crosses a link,
        /// throws.
        /// </summary>
        public static string GetFilePath(string root, FileModel file)
        {
            return SafeFileSystem.GetChildPath(root, JoinSavePath(file.SavePath, file.Name));
        }

        /// <summary>
        /// The one-file rule: a missing file is broken; a file without CheckHash need only be
        /// there; a CheckHash file is broken at another size and, with Full, at another XXH64. The
        /// cache learns each result, and vouches for an unchanged file only when trustCache is set.
        /// </summary>
        public static bool IsFileBroken(string root, FileModel file, UpdateTypes type, FileVerificationCache cache, bool trustCache, CancellationToken token, Action<CancellationToken> waitIfPaused = null)
        {
            var info = new FileInfo(GetFilePath(root, file));
            if (!info.Exists)
            {
                cache?.Remove(file);
                return true;
            }

            if (!file.CheckHash)
                return false;
            if (info.Length != file.Size)
            {
                cache?.Remove(file);
                return true;
            }

            if (type != UpdateTypes.Full || (trustCache && cache != null && cache.TryAccept(root, file)))
                return false;

            if (string.Equals(new XxHash64().Get(info.FullName, token, waitIfPaused), file.Hash, StringComparison.OrdinalIgnoreCase))
            {
                cache?.MarkValid(root, file);
                return false;
            }

            cache?.Remove(file);
            return true;
        }

        /// <summary>
        /// Deletes the files that lie directly in a folder the manifest lists (the root included)
        /// and that the manifest does not list, never the launcher's own files. Folders the
        /// manifest does not list are left alone. Returns how many files were deleted.
        /// </summary>
        public static int DeleteObsoleteFiles(FolderModel folder, string root, CancellationToken token)
        {
            return folder == null ? 0 : DeleteObsoleteFiles(folder, root, string.Empty, token);
        }

        private static int DeleteObsoleteFiles(FolderModel folder, string root, string savePath, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var directory = savePath.Length == 0 ? Path.GetFullPath(root) : SafeFileSystem.GetChildPath(root, savePath);
            var deleted = 0;
            if (Directory.Exists(directory))
            {
                var listed = new HashSet<string>((folder.Files ?? new List<FileModel>()).Select(file => file.Name), StringComparer.OrdinalIgnoreCase);
                foreach (var path in Directory.GetFiles(directory))
                {
                    var name = Path.GetFileName(path);
                    if (listed.Contains(name) || LauncherFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
                        continue;

                    token.ThrowIfCancellationRequested();
                    SafeFileSystem.EnsureNoReparsePoints(path);
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    deleted++;
                }
            }

            foreach (var child in folder.Folders ?? new List<FolderModel>())
                deleted += DeleteObsoleteFiles(child, root, JoinSavePath(savePath, child.Name), token);
            return deleted;
        }
    }
}
