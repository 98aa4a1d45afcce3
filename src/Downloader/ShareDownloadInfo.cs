/*
 * Saved share download task record, adding no fields to DownloadInfo.
 */
using Newtonsoft.Json;
using System;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class ShareDownloadInfo : DownloadInfo
    {
    }
}
