/*
 * Saved task record for a general download; it adds no fields to DownloadInfo.
 */
using Newtonsoft.Json;
using System;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class GeneralDownloadInfo : DownloadInfo
    {
    }
}
