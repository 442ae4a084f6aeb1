/*
 * Turns the updater's command-line arguments, given as "--key value" pairs, into a read-only
 * options object. Both paths are made absolute. The hash must be 64 hex characters. The package
 * must sit under the target's ".selfupdate/staging" folder, exist, and end in .zip or .exe. Parse
 * throws on the first check that fails, so a returned instance has passed all of them.
 */
using System;
using System.IO;

namespace RaldaRa.SelfUpdater
{
    internal sealed class SelfUpdateOptions
    {
        public string PackagePath { get; private set; }
        public string TargetDirectory { get; private set; }
        public string Sha256 { get; private set; }
        public int ProcessId { get; private set; }

        public static SelfUpdateOptions Parse(string[] args)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Tokens are read two at a time. A token without "--" or a key with no value throws. A
            // repeated key makes Add throw, and keys match without regard to case, so "--Package"
            // and "--package" collide.
            for (var index = 0; index < args.Length; index += 2)
            {
                if (!args[index].StartsWith("--", StringComparison.Ordinal) || index + 1 >= args.Length)
                {
                    throw new ArgumentException("Invalid self-update arguments.");
                }
                values.Add(args[index].Substring(2), args[index + 1]);
            }

            var package = Path.GetFullPath(Require(values, "package"));
            var target = Path.GetFullPath(Require(values, "target"));
            var sha = Require(values, "sha256");
            if (!System.Text.RegularExpressions.Regex.IsMatch(sha, "\\A[0-9a-fA-F]{64}\\z"))
            {
                throw new ArgumentException("A valid SHA-256 is required.");
            }
            // The name comparison is ordinal and case-sensitive, so "raldara.exe" is refused;
            // restart may be omitted but must match when given.
            if (Require(values, "launcher") != "RaldaRa.exe" || (values.ContainsKey("restart") && values["restart"] != "RaldaRa.exe"))
            {
                throw new ArgumentException("Unsupported launcher filename.");
            }
            // The trailing separator stops a sibling folder from passing the prefix test. For
            // example, target "C:\App" gives "C:\App\.selfupdate\staging\", which
            // "C:\App\.selfupdate\stagingX\p.zip" does not start with.
            var stagingRoot = Path.Combine(target, ".selfupdate", "staging") + Path.DirectorySeparatorChar;
            if (!package.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The package must be in the launcher's staging directory.");
            }
            Updater.UtilsClasses.SafeFileSystem.EnsureNoReparsePoints(package);
            Updater.UtilsClasses.SafeFileSystem.EnsureNoReparsePoints(target);
            if (!File.Exists(package) || !Directory.Exists(target))
            {
                throw new IOException("Update package or target is missing.");
            }
            var extension = Path.GetExtension(package);
            if (!string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unsupported launcher package type.");
            }
            var processId = 0;
            // "pid" is optional and ProcessId stays 0 when it is absent. An explicit "0" is
            // accepted, while a negative or non-numeric value throws.
            if (values.ContainsKey("pid") && (!int.TryParse(values["pid"], out processId) || processId < 0))
            {
                throw new ArgumentException("Invalid process ID.");
            }
            return new SelfUpdateOptions { PackagePath = package, TargetDirectory = target, Sha256 = sha, ProcessId = processId };
        }

        private static string Require(System.Collections.Generic.Dictionary<string, string> values, string key)
        {
            string value;
            // A value that is empty or only whitespace counts as missing.
            if (!values.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Missing argument --" + key);
            }
            return value;
        }
    }
}
