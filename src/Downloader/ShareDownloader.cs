/*
 * Downloader for requests carrying a shareCode query value; GetDownloadInfo saves its state as a
 * ShareDownloadInfo so RestartDownloadTask can rebuild it.
 */
namespace MelvoZa.Transport.Downloader
{
    /// <summary>
    /// 共享文档下载
    /// </summary>
    public class ShareDownloader : DownloaderBase
    {
        public ShareDownloader() : base() { }
        public ShareDownloader(ShareDownloadInfo downloadInfo) : base(downloadInfo) { }

        public override DownloadInfo GetDownloadInfo()
        {
            ShareDownloadInfo info = new ShareDownloadInfo();
            SetDownloadInfo(info);
            return info;
        }
    }
}
