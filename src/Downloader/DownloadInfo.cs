/*
 * Serializable base record of a download task, which RestartDownloadTask reads from
 * downloadTaskCache and matches by subclass to rebuild the right downloader.
 */
using Newtonsoft.Json;
using System;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class DownloadInfo
    {
        public string NotWatermark
        {
            get;
            set;
        }

        public string Notfile
        {
            get;
            set;
        }

        public int FileVerId { get; set; }
        /// <summary>
        /// Hash值
        /// </summary>
        public string RegionHash { get; set; }

        public string TaskId { get; set; }

    }
}
