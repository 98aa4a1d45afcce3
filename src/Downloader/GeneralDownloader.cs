/*
 * Fallback downloader for requests that match no other kind; GetDownloadInfo saves its state as a
 * GeneralDownloadInfo, which RestartDownloadTask later turns back into this downloader.
 */
namespace MelvoZa.Transport.Downloader
{
    public class GeneralDownloader : DownloaderBase
    {
        public GeneralDownloader() : base() { }
        public GeneralDownloader(GeneralDownloadInfo downloadInfo) : base(downloadInfo) { }

        public override DownloadInfo GetDownloadInfo()
        {
            GeneralDownloadInfo info = new GeneralDownloadInfo();
            SetDownloadInfo(info);
            return info;
        }
    }
}
