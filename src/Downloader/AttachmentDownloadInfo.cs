/*
 * Marks a saved download task as an attachment download, adding no fields to DownloadInfo.
 */
using Newtonsoft.Json;
using System;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class AttachmentDownloadInfo : DownloadInfo
    {

    }
}
