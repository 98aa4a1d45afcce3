/*
 * DiffDownloadInfo adds the source file version to a saved download task; DiffFileStatusInfo is
 * the diff task status that GetDiffDownloadStatus reads back from diffDownloadCache.
 */
using Newtonsoft.Json;
using System;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class DiffDownloadInfo : DownloadInfo
    {
        public int SourceFileVerId { get; set; }
    }


    [Serializable]
    public class DiffFileStatusInfo
    {
        public string DiffFileName { get; set; } = string.Empty;

        /// <summary>
        /// Status is stored as the enum member name rather than its number.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DiffFileStatus Status { get; set; }

        public int Result { get; set; }

        public string Ex { get; set; } = string.Empty;
    }
}
