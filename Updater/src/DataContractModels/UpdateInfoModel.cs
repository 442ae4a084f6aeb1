using System.Collections.Generic;
using System.Xml.Serialization;

namespace Updater.DataContractModels
{
    /// <summary>
    /// UpdateInfo.xml from the patch URL: the client version and the manifest of its folders and
    /// files.
    /// </summary>
    [XmlRoot("UpdateInfo")]
    public class UpdateInfoModel
    {
        public int Version { get; set; }
        public FolderModel Folder { get; set; }
        public string PatchBaseUrl { get; set; }
        public string ArchiveBaseUrl { get; set; }

        /// <summary>
        /// Not in the file: the SHA-256 of the manifest bytes as received.
        /// </summary>
        [XmlIgnore]
        public string ManifestSha256 { get; set; }
    }

    public class FolderModel
    {
        public string Name { get; set; }

        [XmlArrayItem("Folder")]
        public List<FolderModel> Folders { get; set; } = new List<FolderModel>();

        [XmlArrayItem("File")]
        public List<FileModel> Files { get; set; } = new List<FileModel>();
    }

    public class FileModel
    {
        public string Name { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// XXH64 of the file, as hex.
        /// </summary>
        public string Hash { get; set; }
        public bool CheckHash { get; set; }
        public string ArchivePath { get; set; }

        /// <summary>
        /// Not in the file: the folder path below the client root, empty for root files.
        /// </summary>
        [XmlIgnore]
        public string SavePath { get; set; }
    }
}
