/*
 * Runs the launcher's non-UI classes together against a loopback HTTP server and a fresh folder,
 * as the program joins them. The tests cover user-config repair, fetching the update config,
 * manifest, news and status, and the self-update handoff to the helper executable. They also cover
 * a client update followed by verification, and the single-file, hash, cache, patch-state, lock
 * and language pieces beneath those jobs. xUnit creates a new instance for each test, so every
 * test gets its own _root and server, and Dispose tears both down. The helpers at the end build
 * manifests, zips and XXH64 hashes from byte content, so expected values come from the same hasher
 * the code under test uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Updater;
using Updater.DataContractModels;
using Updater.HashCalc;
using Updater.Localization;
using Updater.Models;
using Updater.UtilsClasses;
using Xunit;

namespace RaldaRa.Tests
{
    /// <summary>
    /// The launcher's classes outside WPF, joined as the program joins them, against files served
    /// from 127.0.0.1.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test. Tests use it as the game root, the per-user settings root or
        /// the helper folder, as each needs.
        /// </summary>
        private readonly string _root = TestFiles.NewDirectory();
        /// <summary>
        /// Url is joined directly with relative paths such as "updater/", so it ends with a slash.
        /// Hits counts requests per path, which lets tests prove retries and fallbacks.
        /// </summary>
        private readonly LoopbackServer _server = new LoopbackServer();

        public void Dispose()
        {
            _server.Dispose();
            TestFiles.Delete(_root);
        }

        // Job 1: start.
        [Fact]
        public void ConfigRepairMovesDamagedUserConfigAsideAndKeepsValidOne()
        {
            // A well-formed user.config whose Lang setting is an integer. The second case keeps
            // the XML well-formed but puts in a value that can't be read as an integer.
            const string valid = "<configuration><userSettings><Updater.Properties.Settings><setting name=\"Lang\"><value>2</value></setting></Updater.Properties.Settings></userSettings></configuration>";
            string malformed = WriteUserConfig("a", "<configuration><userSettings>");
            string badInteger = WriteUserConfig("b", valid.Replace("<value>2</value>", "<value>two</value>"));
            string kept = WriteUserConfig("c", valid);

            // Three configs are written. Only the malformed one and the one with the non-integer
            // value are damaged, so exactly two backups are expected, each marked with .corrupt-.
            // The valid file must stay unchanged to the byte.
            LauncherConfigRepairReport report = LauncherUserConfigRepair.Repair(_root, "1.0.0.0");

            Assert.Equal(2, report.BackupPaths.Count);
            Assert.False(File.Exists(malformed));
            Assert.False(File.Exists(badInteger));
            Assert.All(report.BackupPaths, backup => Assert.Contains(".corrupt-", backup));
            Assert.Equal(valid, File.ReadAllText(kept));
        }

        private string WriteUserConfig(string product, string text)
        {
            string directory = Path.Combine(_root, "RaldaRa", "RaldaRa.exe_Url_" + product, "1.0.0.0");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "user.config"), text);
            return Path.Combine(directory, "user.config");
        }

        // Jobs 2, 12 and 13: initialise, news, server status.
        [Fact]
        public void DownloadUtilsReadsConfigManifestNewsAndStatus()
        {
            // PatchPath names another host; the test only checks that the value is read, never
            // that it is followed.
            _server.Route("/updater/UpdateConfig.xml", Encoding.UTF8.GetBytes("<UpdateConfig><UpdaterTitle>RaldaRa Test</UpdaterTitle><UpdaterVersion>23</UpdaterVersion><IsUnderMaintenance>true</IsUnderMaintenance><PatchPath>https://patch.test/</PatchPath></UpdateConfig>"));
            byte[] manifest = Manifest(7, ("l2.exe", Encoding.ASCII.GetBytes("game")));
            _server.Route("/patch/UpdateInfo.xml", manifest);
            _server.Route("/news/th.json", Encoding.UTF8.GetBytes("{\"news\":[{\"title\":\"T\",\"content\":\"C\",\"date\":\"2026-12-01\",\"tag\":\"event\",\"imageUrl\":\"a.png\"}]}"));
            _server.Route("/status/second.json", Encoding.UTF8.GetBytes("{\"servers\":[{\"code\":\"SG\",\"name\":\"RaldaRa\",\"status\":\"online\",\"online\":12,\"max\":100}]}"));

            UpdateConfig config = DownloadUtils.GetUpdateConfig(_server.Url + "updater/", CancellationToken.None);
            Assert.Equal("RaldaRa Test", config.UpdaterTitle);
            Assert.Equal(23, config.UpdaterVersion);
            Assert.True(config.IsUnderMaintenance);
            Assert.Equal("https://patch.test/", config.PatchPath);

            // GetUpdateInfo gets the patch folder URL and must report the SHA-256 of the exact
            // bytes served. The test compares it as hex without dashes, ignoring case.
            UpdateInfoModel info = DownloadUtils.GetUpdateInfo(_server.Url + "patch/", CancellationToken.None);
            Assert.Equal(7, info.Version);
            Assert.Equal("l2.exe", info.Folder.Folders[0].Files[0].Name);
            using (var sha256 = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha256.ComputeHash(manifest)).Replace("-", ""), info.ManifestSha256, StringComparer.OrdinalIgnoreCase);

            // The news template is resolved against the updater URL: "../news/{lang}.json" with
            // "th" leads to /news/th.json, the only news route that holds items.
            NewsFeed news = DownloadUtils.GetNewsFeed(_server.Url + "updater/", "../news/{lang}.json", "th");
            NewsItem item = Assert.Single(news.News);
            Assert.Equal(new[] { "T", "C", "2026-12-01", "event", "a.png" }, new[] { item.Title, item.Content, item.Date, item.Tag, item.ImageUrl });

            // The first status URL has no route, so the single server must come from the fallback
            // list. The hit count shows the first URL was still tried once.
            ServerStatusFeed status = DownloadUtils.GetServerStatus(_server.Url + "updater/", _server.Url + "status/first.json", new[] { _server.Url + "status/second.json" });
            ServerStatusItem server = Assert.Single(status.Servers);
            Assert.Equal(new object[] { "SG", "online", 12, 100 }, new object[] { server.Code, server.Status, server.Online, server.Max });
            Assert.Equal(1, _server.Hits["/status/first.json"]);
        }

        [Fact]
        public void DownloadUtilsFailuresThrow()
        {
            // The config declares a DOCTYPE with an entity. The parse must fail with an
            // XmlException, either directly or as the inner exception, instead of expanding the
            // entity.
            _server.Route("/updater/UpdateConfig.xml", Encoding.UTF8.GetBytes("<!DOCTYPE UpdateConfig [<!ENTITY t \"x\">]><UpdateConfig><UpdaterTitle>&t;</UpdaterTitle></UpdateConfig>"));
            _server.Route("/news_en.json", Encoding.UTF8.GetBytes("{\"news\":[]}"));
            _server.Route("/status/empty.json", Encoding.UTF8.GetBytes("{\"servers\":[]}"));

            var error = Assert.ThrowsAny<Exception>(() => DownloadUtils.GetUpdateConfig(_server.Url + "updater/", CancellationToken.None));
            Assert.IsType<System.Xml.XmlException>(error.InnerException ?? error);
            // Nothing is routed under /missing/, so the failed manifest request must surface as an
            // exception.
            Assert.ThrowsAny<Exception>(() => DownloadUtils.GetUpdateInfo(_server.Url + "missing/", CancellationToken.None));
            // A news path of only whitespace must give an empty feed, not an exception.
            Assert.Empty(DownloadUtils.GetNewsFeed(_server.Url, " ", "en").News);
            // Every status source fails: the first lists no servers and the second has no route.
            // The call must throw, and the hit count shows the second source was still tried.
            Assert.ThrowsAny<Exception>(() => DownloadUtils.GetServerStatus(_server.Url, null, new[] { _server.Url + "status/empty.json", _server.Url + "status/gone.json" }));
            Assert.Equal(1, _server.Hits["/status/gone.json"]);
        }

        // Jobs 3 and 4: the launcher stages its update, the real helper swaps RaldaRa.exe, and the
        // restarted launcher cleans up.
        [Fact]
        public void SelfUpdateStagesStartsHelperThenCleansUp()
        {
            // The helper's own bytes stand in for the new launcher, so after the swap RaldaRa.exe
            // can be compared byte for byte against a file that is clearly different from "MZ
            // old".
            byte[] newLauncher = File.ReadAllBytes(SelfUpdaterTests.HelperPath);
            string package = Path.Combine(_root, "RaldaRa.zip");
            SelfUpdaterTests.WriteZip(package, newLauncher);
            _server.Route("/updater/RaldaRa.zip", File.ReadAllBytes(package));
            string install = Path.Combine(_root, "install");
            Directory.CreateDirectory(install);
            File.WriteAllBytes(Path.Combine(install, "RaldaRa.exe"), Encoding.ASCII.GetBytes("MZ old"));
            // An older timestamped backup is planted before the update. Afterwards only one backup
            // folder may remain, and it must hold the launcher as it was just before the swap.
            string olderBackup = Path.Combine(install, ".selfupdate", "backup", "20200101000000");
            Directory.CreateDirectory(olderBackup);
            File.WriteAllBytes(Path.Combine(olderBackup, "RaldaRa.exe"), Encoding.ASCII.GetBytes("MZ older"));

            // Points at the folder holding the built helper and gets back the helper path to run.
            string helper = LauncherSelfUpdateService.EnsureInstalledSelfUpdater(Path.GetDirectoryName(SelfUpdaterTests.HelperPath));
            // Passes version 23 and the package's SHA-256. The single staging folder must then be
            // named with v23, a 14-digit stamp and 32 lowercase hex digits.
            LauncherSelfUpdateService.StageAndStartUpdate(install, _server.Url + "updater/", 23, SelfUpdaterTests.Sha256(package), helper, 0, CancellationToken.None);

            string stage = Assert.Single(Directory.GetDirectories(Path.Combine(install, ".selfupdate", "staging")));
            Assert.Matches(@"^v23_\d{14}_[0-9a-f]{32}$", Path.GetFileName(stage));
            string log = Path.Combine(install, ".selfupdate", "selfupdate.log");
            // The helper runs as a separate process. The test polls its log every 100 ms for up to
            // 60 seconds until a line mentioning self update appears, then requires the completed
            // message.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!(File.Exists(log) && File.ReadAllText(log).Contains("Self update")) && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            Assert.Contains("Self update completed.", File.ReadAllText(log));
            Assert.Equal(newLauncher, File.ReadAllBytes(Path.Combine(install, "RaldaRa.exe")));
            // Waits for the process recorded as the stage's owner to exit before cleanup is asked
            // to remove the stage.
            WaitForStageOwner(stage);

            LauncherSelfUpdateService.CleanupAfterLauncherStart(install, new string[0], CancellationToken.None);

            Assert.False(Directory.Exists(stage));
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(install, ".selfupdate", "backup")));
            Assert.Equal("MZ old", File.ReadAllText(Path.Combine(backup, "RaldaRa.exe")));
        }

        /// <summary>
        /// Reads the owner file as colon-separated fields, the first a process id, and waits up to
        /// 60 seconds for that process. GetProcessById throws ArgumentException when no such
        /// process is running, which means it has already exited.
        /// </summary>
        private static void WaitForStageOwner(string stage)
        {
            string[] owner = File.ReadAllText(Path.Combine(stage, ".raldara-owner")).Split(':');
            try
            {
                using (Process process = Process.GetProcessById(int.Parse(owner[0])))
                    process.WaitForExit(60000);
            }
            catch (ArgumentException) { }
        }

        [Fact]
        public void HelperMustBeARegularExecutable()
        {
            // With no helper in the folder the call throws FileNotFoundException. A plain-text
            // file under the helper's name throws InvalidDataException instead.
            Assert.Throws<FileNotFoundException>(() => LauncherSelfUpdateService.EnsureInstalledSelfUpdater(_root));
            File.WriteAllText(Path.Combine(_root, "RaldaRa.SelfUpdater.exe"), "not an exe");
            Assert.Throws<InvalidDataException>(() => LauncherSelfUpdateService.EnsureInstalledSelfUpdater(_root));
        }

        // Job 7: an update of the client as the launcher runs it, then job 8's check on the result.
        [Fact]
        public void ClientUpdateInstallsBrokenFilesRemovesObsoleteOnesAndMarksCurrent()
        {
            // The manifest lists two files. l2.exe is absent on disk, data.dat is present with
            // other content, and old.dll is on disk but not in the manifest.
            byte[] game = Encoding.ASCII.GetBytes("MZ game");
            byte[] data = Encoding.ASCII.GetBytes("patched data");
            _server.Route("/patch/UpdateInfo.xml", Manifest(3, ("l2.exe", game), ("data.dat", data)));
            _server.Route("/patch/system/l2.exe.zip", Zip("l2.exe", game));
            _server.Route("/patch/system/data.dat.zip", Zip("data.dat", data));
            Directory.CreateDirectory(Path.Combine(_root, "system"));
            File.WriteAllText(Path.Combine(_root, "system", "data.dat"), "damaged data");
            File.WriteAllText(Path.Combine(_root, "system", "old.dll"), "obsolete");
            string patchUrl = _server.Url + "patch/";

            UpdateInfoModel info = DownloadUtils.GetUpdateInfo(patchUrl, CancellationToken.None);
            List<FileModel> files = UpdateUtils.GetAllFileInfos(info.Folder, UpdateTypes.Full, info.Folder.Name);
            // The manifest's folders are created under the root before any file is checked or
            // installed.
            FolderUtils.CheckOrCreateFolders(info.Folder, _root);
            var cache = FileVerificationCache.Load(_root);
            // l2.exe is broken because it is missing. "damaged data" has the same 12-byte length
            // as "patched data", so data.dat passes the size test and only the Full-mode XXH64
            // comparison marks it broken.
            var broken = files.FindAll(file => UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Full, cache, true, CancellationToken.None));
            Assert.Equal(2, broken.Count);
            foreach (FileModel file in broken)
            {
                string archive = Path.Combine(_root, file.Name + ".zip");
                // Each archive is fetched as folder/name.zip with a cap of the file's size plus 1
                // MiB, installed, then deleted. The root lists no files, so a leftover archive
                // would count as obsolete below.
                PatchDownloader.Download(patchUrl + file.SavePath + "/" + file.Name + ".zip", archive, file.Size + 1048576, CancellationToken.None);
                PatchInstaller.Install(archive, _root, file, CancellationToken.None);
                File.Delete(archive);
            }
            // Only system\old.dll is obsolete, because the archives placed in the root were
            // already removed.
            Assert.Equal(1, UpdateUtils.DeleteObsoleteFiles(info.Folder, _root, CancellationToken.None));
            LocalPatchState.MarkCurrent(_root, info.Version, patchUrl, info.ManifestSha256);

            Assert.Equal(game, File.ReadAllBytes(Path.Combine(_root, "system", "l2.exe")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_root, "system", "data.dat")));
            Assert.False(File.Exists(Path.Combine(_root, "system", "old.dll")));
            // With trustCache false every CheckHash file is hashed again, so the installed bytes
            // themselves are checked against the manifest.
            Assert.DoesNotContain(files, file => UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Full, cache, false, CancellationToken.None));
            Assert.True(LocalPatchState.IsCurrent(_root, 3, patchUrl, info.ManifestSha256));
        }

        // The rules that the update and verify jobs rest on.
        [Fact]
        public void OneFileRuleFollowsPresenceSizeHashAndCache()
        {
            // Both entries claim 3 bytes and the hash of "abc"; only the first has CheckHash set.
            var file = new FileModel { Name = "a.dat", SavePath = "", Size = 3, Hash = Hash("abc"), CheckHash = true };
            var unchecked_ = new FileModel { Name = "b.dat", SavePath = "", Size = 3, Hash = Hash("abc"), CheckHash = false };
            var cache = FileVerificationCache.Load(_root);
            // No a.dat exists yet, so even a Quick check reports it broken.
            Assert.True(UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Quick, cache, true, CancellationToken.None));

            File.WriteAllText(Path.Combine(_root, "b.dat"), "other content");
            // b.dat differs in both size and content, yet without CheckHash being present is
            // enough.
            Assert.False(UpdateUtils.IsFileBroken(_root, unchecked_, UpdateTypes.Full, cache, true, CancellationToken.None));

            string path = Path.Combine(_root, "a.dat");
            File.WriteAllText(path, "abcd");
            // "abcd" is 4 bytes against a size of 3, so it is broken in either mode. "xyz" has the
            // right size, so Quick passes it and only Full's hash catches it.
            Assert.True(UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Quick, cache, true, CancellationToken.None));
            File.WriteAllText(path, "xyz");
            Assert.False(UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Quick, cache, true, CancellationToken.None));
            Assert.True(UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Full, cache, true, CancellationToken.None));

            // A fixed UTC write time lets the later rewrite keep both the size and the write time
            // that the cache recorded when the Full pass accepted "abc".
            var written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.WriteAllText(path, "abc");
            File.SetLastWriteTimeUtc(path, written);
            Assert.False(UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Full, cache, true, CancellationToken.None));
            // Same size and write time: the cache vouches unless the check is told not to trust it.
            File.WriteAllText(path, "xyz");
            File.SetLastWriteTimeUtc(path, written);
            Assert.False(UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Full, cache, true, CancellationToken.None));
            Assert.True(UpdateUtils.IsFileBroken(_root, file, UpdateTypes.Full, cache, false, CancellationToken.None));
        }

        [Fact]
        public void FileInfosCarryTheirFolderPathAndStayInsideTheRoot()
        {
            // The root folder is named client, matching rootName, so its file gets an empty
            // SavePath. The deeper file joins folder names with a backslash, and system itself
            // holds no files, so only two entries come back.
            var root = new FolderModel
            {
                Name = "client",
                Files = { new FileModel { Name = "root.txt" } },
                Folders = { new FolderModel { Name = "system", Folders = { new FolderModel { Name = "sub", Files = { new FileModel { Name = "deep.txt" } } } } } }
            };

            List<FileModel> files = UpdateUtils.GetAllFileInfos(root, UpdateTypes.Full, "client");

            Assert.Equal(new[] { "", "system\\sub" }, files.ConvertAll(file => file.SavePath));
            Assert.Equal(Path.Combine(_root, "system", "sub", "deep.txt"), UpdateUtils.GetFilePath(_root, files[1]));
            // A SavePath containing .. points outside the root, which GetFilePath rejects with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => UpdateUtils.GetFilePath(_root, new FileModel { Name = "x.txt", SavePath = "..\\outside" }));
        }

        [Fact]
        public void ObsoleteFilesGoOnlyFromListedFoldersAndNeverTheLauncher()
        {
            var manifest = new FolderModel
            {
                Name = "client",
                Files = { new FileModel { Name = "keep.txt" } },
                Folders = { new FolderModel { Name = "system", Files = { new FileModel { Name = "l2.exe" } } } }
            };
            // Names with forward slashes are combined under the root, and Windows accepts those as
            // separators.
            foreach (string name in new[] { "keep.txt", "stale.txt", "RaldaRa.exe", "RaldaRa.exe.config", "system/l2.exe", "system/stale.dll", "screenshots/shot.png" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, name)));
                File.WriteAllText(Path.Combine(_root, name), name);
            }

            // Only stale.txt and system\stale.dll go. The launcher's two files are exempt, and
            // screenshots is not a manifest folder, so its file stays.
            Assert.Equal(2, UpdateUtils.DeleteObsoleteFiles(manifest, _root, CancellationToken.None));

            Assert.False(File.Exists(Path.Combine(_root, "stale.txt")));
            Assert.False(File.Exists(Path.Combine(_root, "system", "stale.dll")));
            foreach (string name in new[] { "keep.txt", "RaldaRa.exe", "RaldaRa.exe.config", "system/l2.exe", "screenshots/shot.png" })
                Assert.True(File.Exists(Path.Combine(_root, name)), name);
        }

        [Fact]
        public void PatchDownloaderCapsTheBodyAndRetriesOnlyServerErrors()
        {
            string target = Path.Combine(_root, "download.zip");
            // A 2048-byte body against a 1024-byte cap must throw InvalidDataException. busy.zip
            // answers 503 on its first hit and 200 with three bytes afterwards.
            _server.Route("/big.zip", new byte[2048]);
            _server.Route("/busy.zip", hit => Tuple.Create(hit == 1 ? 503 : 200, new byte[] { 1, 2, 3 }));

            Assert.Throws<InvalidDataException>(() => PatchDownloader.Download(_server.Url + "big.zip", target, 1024, CancellationToken.None));
            PatchDownloader.Download(_server.Url + "busy.zip", target, 1024, CancellationToken.None);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
            // Two hits show one retry after the 503. The unrouted none.zip fails with WebException
            // after a single hit, so that failure is not retried.
            Assert.Equal(2, _server.Hits["/busy.zip"]);
            Assert.Throws<WebException>(() => PatchDownloader.Download(_server.Url + "none.zip", target, 1024, CancellationToken.None));
            Assert.Equal(1, _server.Hits["/none.zip"]);
        }

        [Fact]
        public void PatchInstallerCommitsOnlyAMatchingSingleEntry()
        {
            string target = Path.Combine(_root, "a.dat");
            File.WriteAllText(target, "old");
            var file = new FileModel { Name = "a.dat", SavePath = "", Size = 3, Hash = Hash("abc"), CheckHash = true };
            string archive = Path.Combine(_root, "a.zip");

            // There are three bad archives: the right size with wrong content, one byte too long,
            // and a correct entry plus a second entry. Each must throw and leave the old file as
            // it was.
            foreach (byte[] bad in new[] { Zip("a.dat", Encoding.ASCII.GetBytes("xyz")), Zip("a.dat", Encoding.ASCII.GetBytes("abcd")), Zip("a.dat", Encoding.ASCII.GetBytes("abc"), "b.dat") })
            {
                File.WriteAllBytes(archive, bad);
                Assert.Throws<InvalidDataException>(() => PatchInstaller.Install(archive, _root, file, CancellationToken.None));
                Assert.Equal("old", File.ReadAllText(target));
            }

            File.WriteAllBytes(archive, Zip("a.dat", Encoding.ASCII.GetBytes("abc")));
            PatchInstaller.Install(archive, _root, file, CancellationToken.None);
            Assert.Equal("abc", File.ReadAllText(target));
            // After a good install only the target and the archive remain in the root, so the
            // installer leaves no temporary file beside them.
            Assert.Equal(new[] { "a.dat", "a.zip" }, Directory.GetFiles(_root).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void XxHash64MatchesTheKnownVector()
        {
            // Fixed 16-digit lowercase hex values, checked for both a three-byte input and an
            // empty one.
            Assert.Equal("44bc2cf5ad770999", Hash("abc"));
            Assert.Equal("ef46db3751d8e999", Hash(""));
        }

        [Fact]
        public void VerificationCacheDropsATouchedFile()
        {
            // The cache is saved and reloaded from disk before each TryAccept, so persistence is
            // part of what is checked.
            string path = Path.Combine(_root, "a.dat");
            File.WriteAllText(path, "abc");
            var file = new FileModel { Name = "a.dat", SavePath = "", Size = 3, Hash = Hash("abc"), CheckHash = true };
            var cache = FileVerificationCache.Load(_root);
            cache.MarkValid(_root, file);
            cache.Save();
            Assert.True(FileVerificationCache.Load(_root).TryAccept(_root, file));

            // Moving only the write time forward by a minute, with the same size and content, is
            // enough for TryAccept to refuse the file.
            File.SetLastWriteTimeUtc(path, File.GetLastWriteTimeUtc(path).AddMinutes(1));

            Assert.False(FileVerificationCache.Load(_root).TryAccept(_root, file));
        }

        [Fact]
        public void PatchStateIsCurrentOnlyForTheSameVersionUrlAndManifest()
        {
            // Marked with an uppercase hash and checked with lowercase and a trailing separator on
            // the root, both of which still match. Any change of version, URL, hash or root does
            // not match, and the root stays empty because the record lives elsewhere.
            LocalPatchState.MarkCurrent(_root, 5, "https://patch.test/a", "ABC");

            Assert.True(LocalPatchState.IsCurrent(_root + Path.DirectorySeparatorChar, 5, "https://patch.test/a", "abc"));
            Assert.False(LocalPatchState.IsCurrent(_root, 6, "https://patch.test/a", "ABC"));
            Assert.False(LocalPatchState.IsCurrent(_root, 5, "https://patch.test/b", "ABC"));
            Assert.False(LocalPatchState.IsCurrent(_root, 5, "https://patch.test/a", "ABD"));
            Assert.False(LocalPatchState.IsCurrent(Path.Combine(_root, "other"), 5, "https://patch.test/a", "ABC"));
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        [Fact]
        public void OperationLockRefusesASecondHolderOnAnotherThread()
        {
            // While the first lock is held, a second acquire on another thread for the same root,
            // written with a trailing separator, must fail with IOException.
            using (ClientOperationLock.Acquire(_root))
            {
                Exception refused = null;
                var second = new Thread(() =>
                {
                    try { ClientOperationLock.Acquire(_root + Path.DirectorySeparatorChar).Dispose(); }
                    catch (Exception error) { refused = error; }
                });
                second.Start();
                second.Join();
                Assert.IsType<IOException>(refused);
            }
        }

        // Job 11: language.
        [Fact]
        public void LocStringFollowsTheLanguageAndChangesAreAnnounced()
        {
            // Holds Russian, English and Thai texts. Four settings, one a repeat of Thai, must
            // raise the event three times, and the out-of-range value 7 falls back to the English
            // text.
            var text = new LocString("рус", "eng", "ไทย");
            int raised = 0;
            Action onChanged = () => raised++;
            LangInfo.LanguageChanged += onChanged;
            try
            {
                LangInfo.Lang = Languages.Rus;
                Assert.Equal("рус", text.GetLocStr);
                LangInfo.Lang = Languages.Thai;
                Assert.Equal("ไทย", text.GetLocStr);
                LangInfo.Lang = Languages.Thai;
                LangInfo.Lang = (Languages)7;
                Assert.Equal("eng", text.GetLocStr);
                Assert.Equal(3, raised);
            }
            finally
            {
                // LangInfo is static and shared, so the handler is removed and English restored
                // even when an assertion fails.
                LangInfo.LanguageChanged -= onChanged;
                LangInfo.Lang = Languages.Eng;
            }
        }

        /// <summary>
        /// Writes the text to a temporary file because XxHash64.Get hashes a file path, then
        /// deletes the file.
        /// </summary>
        private static string Hash(string text)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, text);
                return new XxHash64().Get(path, CancellationToken.None);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Builds a manifest whose client root holds one system folder. Each file carries its byte
        /// length, its XXH64 computed from a temporary copy, and CheckHash true.
        /// </summary>
        private static byte[] Manifest(int version, params (string Name, byte[] Bytes)[] systemFiles)
        {
            var text = new StringBuilder("<UpdateInfo><Version>" + version + "</Version><Folder><Name>client</Name><Folders><Folder><Name>system</Name><Files>");
            foreach (var file in systemFiles)
            {
                string path = Path.GetTempFileName();
                File.WriteAllBytes(path, file.Bytes);
                text.Append("<File><Name>" + file.Name + "</Name><Size>" + file.Bytes.Length + "</Size><Hash>" + new XxHash64().Get(path, CancellationToken.None) + "</Hash><CheckHash>true</CheckHash></File>");
                File.Delete(path);
            }
            return Encoding.UTF8.GetBytes(text.Append("</Files></Folder></Folders></Folder></UpdateInfo>").ToString());
        }

        /// <summary>
        /// Builds a zip in memory with one entry of the given bytes and, if one is named, an empty
        /// second entry. The archive is created with leaveOpen true, so the buffer can still be
        /// read after disposing the archive writes its central directory.
        /// </summary>
        private static byte[] Zip(string name, byte[] content, string secondEntry = null)
        {
            using (var buffer = new MemoryStream())
            {
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    using (Stream entry = archive.CreateEntry(name).Open()) entry.Write(content, 0, content.Length);
                    if (secondEntry != null) archive.CreateEntry(secondEntry);
                }
                return buffer.ToArray();
            }
        }
    }
}
