/*
 * Finds per-version user.config files under LocalAppData and moves aside any that fail to parse as
 * XML or hold a non-integer value for two integer settings, so the next settings load falls back
 * to defaults. Repair scans company, product and version folders before the first read;
 * BackupReportedConfig handles a file the settings loader itself rejected, after confirming the
 * reported path lies in the same layout. Both use Backup to rename the file and both refuse
 * reparse points. I/O and permission failures are recorded per level, so one failure does not stop
 * the rest of the scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Updater
{
    /// <summary>
    /// Holds the results of one repair pass; the list references are readonly but the lists stay
    /// mutable, and App appends to BackupPaths after a fallback backup.
    /// </summary>
    public sealed class LauncherConfigRepairReport
    {
        public readonly List<string> BackupPaths = new List<string>();
        public readonly List<string> Errors = new List<string>();
    }

    /// <summary>
    /// Moves malformed user.config settings files aside before they are first
    /// read, so the settings are reset on the next load.
    /// </summary>
    public static class LauncherUserConfigRepair
    {
        /// <summary>
        /// These names fix the layout LocalAppData, company folder, product folder starting with
        /// the prefix, version folder, settings file, which both Repair and IsOwnedSettingsPath
        /// check.
        /// </summary>
        private const string CompanyDirectory = "RaldaRa";
        private const string IdentityPrefix = "RaldaRa.exe_";
        private const string SettingsFileName = "user.config";

        public static LauncherConfigRepairReport Repair(string localAppDataDirectory, string version)
        {
            LauncherConfigRepairReport report = new LauncherConfigRepairReport();
            string companyPath = Path.Combine(localAppDataDirectory, CompanyDirectory);
            // With no company folder there is nothing to scan, and the empty report leads App to
            // show no notice.
            if (!Directory.Exists(companyPath))
            {
                return report;
            }

            try
            {
                // Existing ACLs protect the user's LocalAppData area. Refuse reparse
                // points so recovery never writes through a junction or symlink.
                if (IsReparsePoint(companyPath))
                {
                    return report;
                }

                foreach (string productPath in Directory.GetDirectories(companyPath))
                {
                    // Only folders whose name starts with the prefix, compared case-insensitively,
                    // are searched; linked folders are skipped as with the company folder.
                    if (!Path.GetFileName(productPath).StartsWith(IdentityPrefix, StringComparison.OrdinalIgnoreCase) ||
                        IsReparsePoint(productPath))
                    {
                        continue;
                    }

                    try
                    {
                        foreach (string versionPath in Directory.GetDirectories(productPath))
                        {
                            // A null or empty version disables this filter and every version
                            // folder is checked; otherwise only the folder named exactly as the
                            // version, ignoring case, is.
                            if (!string.IsNullOrEmpty(version) &&
                                !string.Equals(Path.GetFileName(versionPath), version, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            if (IsReparsePoint(versionPath))
                            {
                                continue;
                            }

                            string settingsPath = Path.Combine(versionPath, SettingsFileName);
                            // A version folder without user.config is skipped, and a linked
                            // settings file is never opened or moved.
                            if (!File.Exists(settingsPath) || IsReparsePoint(settingsPath))
                            {
                                continue;
                            }

                            try
                            {
                                // Only an invalid file is moved; a valid one stays in place and
                                // adds nothing to the report.
                                if (!IsValidSettingsFile(settingsPath))
                                {
                                    report.BackupPaths.Add(Backup(settingsPath));
                                }
                            }
                            catch (IOException ex)
                            {
                                // Per-file failures, such as a locked file during reading or
                                // moving, are recorded and the scan continues with the next
                                // version folder.
                                report.Errors.Add(settingsPath + ": " + ex.Message);
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                report.Errors.Add(settingsPath + ": " + ex.Message);
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        // A failure enumerating one product folder is recorded and the loop moves
                        // on to the next product folder.
                        report.Errors.Add(productPath + ": " + ex.Message);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        report.Errors.Add(productPath + ": " + ex.Message);
                    }
                }
            }
            catch (IOException ex)
            {
                report.Errors.Add(companyPath + ": " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                report.Errors.Add(companyPath + ": " + ex.Message);
            }

            return report;
        }

        public static string BackupReportedConfig(Exception error, string localAppDataDirectory, string version)
        {
            // Walk the inner exceptions for the ConfigurationErrorsException that names the file.
            for (Exception current = error; current != null; current = current.InnerException)
            {
                System.Configuration.ConfigurationErrorsException configError =
                    current as System.Configuration.ConfigurationErrorsException;
                // The first ConfigurationErrorsException whose Filename passes the ownership check
                // decides the result; one naming any other file is passed over and the walk
                // continues.
                if (configError != null && IsOwnedSettingsPath(configError.Filename, localAppDataDirectory, version))
                {
                    // If the named file has already gone, nothing is moved and null tells the
                    // caller to rethrow.
                    return File.Exists(configError.Filename) ? Backup(configError.Filename) : null;
                }
            }

            return null;
        }

        private static bool IsOwnedSettingsPath(string path, string localAppDataDirectory, string version)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                string fullPath = Path.GetFullPath(path);
                FileInfo file = new FileInfo(fullPath);
                DirectoryInfo versionDirectory = file.Directory;
                DirectoryInfo productDirectory = versionDirectory == null ? null : versionDirectory.Parent;
                DirectoryInfo companyDirectory = productDirectory == null ? null : productDirectory.Parent;

                // The path is checked from the file upward: name user.config, version folder
                // matching unless version is empty, product folder with the prefix, company folder
                // by exact name, and the company folder's parent equal to localAppDataDirectory
                // after normalizing and trimming a trailing separator, so C:\X\ and C:\X compare
                // equal. No level may be a reparse point.
                return string.Equals(file.Name, SettingsFileName, StringComparison.OrdinalIgnoreCase) &&
                       versionDirectory != null &&
                       (string.IsNullOrEmpty(version) || string.Equals(versionDirectory.Name, version, StringComparison.OrdinalIgnoreCase)) &&
                       productDirectory != null && productDirectory.Name.StartsWith(IdentityPrefix, StringComparison.OrdinalIgnoreCase) &&
                       companyDirectory != null && string.Equals(companyDirectory.Name, CompanyDirectory, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(Path.GetFullPath(companyDirectory.Parent.FullName).TrimEnd(Path.DirectorySeparatorChar),
                                     Path.GetFullPath(localAppDataDirectory).TrimEnd(Path.DirectorySeparatorChar),
                                     StringComparison.OrdinalIgnoreCase) &&
                       !IsReparsePoint(companyDirectory.FullName) &&
                       !IsReparsePoint(productDirectory.FullName) &&
                       !IsReparsePoint(versionDirectory.FullName) &&
                       !IsReparsePoint(fullPath);
            }
            catch (ArgumentException)
            {
                // Malformed paths, missing folders and denied access all count as not owned, which
                // makes BackupReportedConfig return null.
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static bool IsValidSettingsFile(string path)
        {
            // Prohibiting DTDs and clearing both resolvers stops the load from fetching external
            // resources or expanding entities; a file containing a DOCTYPE raises XmlException and
            // is treated as invalid.
            XmlReaderSettings readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (XmlReader reader = XmlReader.Create(stream, readerSettings))
                {
                    document.Load(reader);
                }
            }
            catch (XmlException)
            {
                // Only XML parse errors mean invalid here; I/O and access exceptions propagate to
                // the per-file catches in Repair.
                return false;
            }

            // A well-formed file whose root element has another name still counts as damaged.
            if (document.DocumentElement == null || document.DocumentElement.Name != "configuration")
            {
                return false;
            }

            // Only these two settings are type-checked; SavePath is not inspected here.
            return IsIntegerSettingValid(document, "Lang") &&
                   IsIntegerSettingValid(document, "DownloadThreadCount");
        }

        private static bool IsIntegerSettingValid(XmlDocument document, string name)
        {
            XmlNode setting = document.SelectSingleNode("/configuration/userSettings/Updater.Properties.Settings/setting[@name='" + name + "']");
            if (setting == null)
            {
                // A missing setting element is accepted; only a present one must hold an integer.
                return true;
            }

            XmlNode value = setting.SelectSingleNode("value");
            int parsed;
            // The trimmed text is parsed as an invariant-culture integer with optional sign: " 4 "
            // and "-1" pass, while "4.0", "abc", an empty value or one above Int32.MaxValue fail,
            // as does a setting with no value element.
            return value != null && int.TryParse(value.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
        }

        private static string Backup(string path)
        {
            // A UTC timestamp with milliseconds plus a 32-character GUID without hyphens keeps
            // backup names distinct even within one millisecond, so File.Move does not meet an
            // existing target.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture);
            string backup = path + ".corrupt-" + timestamp + "-" + Guid.NewGuid().ToString("N");
            // Moving rather than copying leaves no user.config behind, which is what makes the
            // next load start from defaults.
            File.Move(path, backup);
            return backup;
        }

        private static bool IsReparsePoint(string path)
        {
            // GetAttributes works for files and folders alike and throws an IOException subclass
            // for a missing path, which the callers catch.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
    }
}
