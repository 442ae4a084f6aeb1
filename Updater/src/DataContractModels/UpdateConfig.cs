using System.Xml.Serialization;

namespace Updater.DataContractModels
{
    /// <summary>
    /// UpdateConfig.xml from the updater URL: the launcher's title, version, maintenance notice,
    /// patch and feed addresses, and external links.
    /// </summary>
    [XmlRoot("UpdateConfig")]
    public class UpdateConfig
    {
        public string UpdaterTitle { get; set; }
        public int UpdaterVersion { get; set; }
        public string UpdaterDisplayVersion { get; set; }
        /// <summary>
        /// SHA-256 of RaldaRa.zip, handed to the self-update helper as --sha256.
        /// </summary>
        public string UpdaterSha256 { get; set; }
        public bool IsUnderMaintenance { get; set; }
        public string PatchPath { get; set; }
        public string EssencePatchPath { get; set; }
        public string NewsJsonUrl { get; set; }
        public string ServerStatusJsonUrl { get; set; }
        public string SiteLink { get; set; }
        public string RegLink { get; set; }
        public string ForumLink { get; set; }
        public string SupportLink { get; set; }
        public string DiscordLink { get; set; }
        public string TelegramLink { get; set; }
        public string YouTubeLink { get; set; }
        public string CabinetLink { get; set; }
    }
}
