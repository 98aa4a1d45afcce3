namespace MelvoZa.Transport.Downloader
{
    /// <summary>
    /// 附件分享下载
    /// </summary>
    public class AttachmentDownloader : DownloaderBase
    {
        /// <summary>
        /// Downloader for attachments, chosen when the mailCode query value, or msgId with msgType, is present.
        /// </summary>
        public AttachmentDownloader() : base() { }
        public AttachmentDownloader(AttachmentDownloadInfo downloadInfo) : base(downloadInfo) { }

        public override DownloadInfo GetDownloadInfo()
        {
            AttachmentDownloadInfo info = new AttachmentDownloadInfo();
            SetDownloadInfo(info);
            return info;
        }
    }
}
