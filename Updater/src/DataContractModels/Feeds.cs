/*
 * Data contracts for the two JSON feeds that DownloadUtils reads with DataContractJsonSerializer:
 * the news list and the server status list. Each DataMember Name is the JSON key, so the property
 * names can change but the Name strings must match the feed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Updater.DataContractModels
{
    [DataContract]
    public class NewsFeed
    {
        [DataMember(Name = "news")]
        public List<NewsItem> News { get; set; }
    }

    [DataContract]
    public class NewsItem
    {
        [DataMember(Name = "title")]
        public string Title { get; set; }
        [DataMember(Name = "content")]
        public string Content { get; set; }
        /// <summary>
        /// Date stays the feed's raw string; nothing here parses it.
        /// </summary>
        [DataMember(Name = "date")]
        public string Date { get; set; }
        [DataMember(Name = "tag")]
        public string Tag { get; set; }
        [DataMember(Name = "imageUrl")]
        public string ImageUrl { get; set; }
    }

    [DataContract]
    public class ServerStatusFeed
    {
        [DataMember(Name = "servers")]
        public List<ServerStatusItem> Servers { get; set; }
    }

    [DataContract]
    public class ServerStatusItem
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "status")]
        public string Status { get; set; }
        /// <summary>
        /// Online and Max are read as integers, unlike every other field, which stays a string.
        /// </summary>
        [DataMember(Name = "online")]
        public int Online { get; set; }
        [DataMember(Name = "max")]
        public int Max { get; set; }
    }
}
