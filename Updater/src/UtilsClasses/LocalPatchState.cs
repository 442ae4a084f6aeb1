using System;
using System.IO;
using System.Text;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Remembers which patch a game root was last brought up to: one record per root under
    /// &lt;LocalAppData&gt;\RaldaRa\, never inside the game folder, which the obsolete-file
    /// cleanup sweeps.
    /// </summary>
    public static class LocalPatchState
    {
        public static bool IsCurrent(string root, int version, string patchUrl, string manifestSha256)
        {
            try
            {
                var path = GetStatePath(root);
                return File.Exists(path) && string.Equals(File.ReadAllText(path, Encoding.UTF8), Format(version, patchUrl, manifestSha256), StringComparison.Ordinal);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException)
            {
                return false;
            }
        }

        public static void MarkCurrent(string root, int version, string patchUrl, string manifestSha256)
        {
            var path = GetStatePath(root);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Format(version, patchUrl, manifestSha256), Encoding.UTF8);
        }

        private static string Format(int version, string patchUrl, string manifestSha256)
        {
            return version + "\n" + (patchUrl ?? string.Empty) + "\n" + (manifestSha256 ?? string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Keyed like FileVerificationCache, by the SHA-256 of the normalized root.
        /// </summary>
        private static string GetStatePath(string root)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaRa", "patch-state", FileVerificationCache.GetRootKey(root) + ".txt");
        }
    }
}
