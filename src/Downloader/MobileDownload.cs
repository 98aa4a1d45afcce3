/*
 * Two download task records, each adding no fields to DownloadInfo.
 */
using Newtonsoft.Json;
using System;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class VDriverDownloadInfo : DownloadInfo
    {

    }
    [Serializable]
    public class MobileDownloadInfo : DownloadInfo
    {

    }
}
