/*
 * Saved publish download task, keeping the code and verify values so a restart reuses them.
 */
using Newtonsoft.Json;
using System;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class PublishDownloadInfo : DownloadInfo
    {
        public string Code { get; set; }
        public string VerifyCode { get; set; }
    }
}
