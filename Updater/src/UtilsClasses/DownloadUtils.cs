/*
 * Fetches the launcher's remote files through one shared HttpClient and turns them into the model
 * types: UpdateConfig and UpdateInfo as XML, news and server status as JSON. Each public method
 * builds a URL, downloads the whole body synchronously, then deserializes it; an HTTP error, a
 * timeout or bad content surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Reads the launcher's server files. Every failure throws; the callers catch.
    /// </summary>
    public static class DownloadUtils
    {
        /// <summary>
        /// One client is reused for every call; with the default completion option, the 30-second
        /// timeout covers each whole request, body included.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static UpdateConfig GetUpdateConfig(string updaterUrl, CancellationToken token)
        {
            // The file name is appended, not resolved, so updaterUrl must end with a slash;
            // without one the name is glued onto the last path segment.
            return ReadXml<UpdateConfig>(Download(updaterUrl + "UpdateConfig.xml", token));
        }

        /// <summary>
        /// ManifestSha256 is computed over the bytes received.
        /// </summary>
        public static UpdateInfoModel GetUpdateInfo(string patchUrl, CancellationToken token)
        {
            var bytes = Download(patchUrl + "UpdateInfo.xml", token);
            var info = ReadXml<UpdateInfoModel>(bytes);
            using (var sha256 = SHA256.Create())
                info.ManifestSha256 = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "");
            return info;
        }

        /// <summary>
        /// Reads NewsJsonUrl, a relative one against baseUrl, with "{lang}" replaced by the
        /// language code (ru, en, th); when it is blank, baseUrl + "news_{lang}.json".
        /// </summary>
        public static NewsFeed GetNewsFeed(string baseUrl, string newsJsonUrl, string lang)
        {
            // The default is built before Replace, so its {lang} is filled too: lang "en" gives
            // news_en.json under baseUrl. News and server status reads cannot be cancelled.
            var url = string.IsNullOrWhiteSpace(newsJsonUrl) ? baseUrl + "news_{lang}.json" : newsJsonUrl.Trim();
            return ReadJson<NewsFeed>(Download(Resolve(baseUrl, url.Replace("{lang}", lang)), CancellationToken.None));
        }

        /// <summary>
        /// Tries the configured URL, then the fallbacks in order, and returns the first feed that
        /// lists servers; when none does, the last error is thrown.
        /// </summary>
        public static ServerStatusFeed GetServerStatus(string baseUrl, string statusJsonUrl, IEnumerable<string> fallbacks)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(statusJsonUrl))
                candidates.Add(statusJsonUrl.Trim());
            // The fallbacks follow the configured URL in their given order, and duplicates are
            // simply tried again.
            candidates.AddRange(fallbacks);

            // This starting error is what gets thrown when there are no candidates at all.
            Exception lastError = new InvalidDataException("No server status URL is configured.");
            foreach (var candidate in candidates)
            {
                try
                {
                    var feed = ReadJson<ServerStatusFeed>(Download(Resolve(baseUrl, candidate), CancellationToken.None));
                    // A missing or empty server list counts as a failure and moves on to the next
                    // candidate.
                    if (feed?.Servers != null && feed.Servers.Count > 0)
                        return feed;
                    lastError = new InvalidDataException("The server status feed lists no servers: " + candidate);
                }
                catch (Exception error)
                {
                    lastError = error;
                }
            }

            throw lastError;
        }

        private static string Resolve(string baseUrl, string url)
        {
            // An absolute url is used as it is; a relative one is combined by Uri rules, so
            // baseUrl's last segment is replaced unless baseUrl ends with a slash.
            return Uri.TryCreate(url, UriKind.Absolute, out var absolute) ? absolute.AbsoluteUri : new Uri(new Uri(baseUrl), url).AbsoluteUri;
        }

        private static byte[] Download(string url, CancellationToken token)
        {
            using (var response = Client.GetAsync(url, token).GetAwaiter().GetResult())
            {
                // Any status outside 2xx throws before the body is read.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        private static T ReadXml<T>(byte[] bytes)
        {
            // DTDs are prohibited and no resolver is set, so the XML cannot pull in external
            // entities or files.
            using (var reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        private static T ReadJson<T>(byte[] bytes)
        {
            // Keys absent from the JSON leave their properties at null or 0.
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(new MemoryStream(bytes));
        }
    }
}
