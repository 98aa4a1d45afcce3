/*
 * Handles publish downloads, chosen when the request has a code form value. The code and verify
 * values come either from the request or from a saved PublishDownloadInfo on restart, and
 * GetDownloadInfo writes them back into that record so a restarted task keeps them.
 */
using MelvoZa.Downloader.Model;
using MelvoZa.Package.Cache;
using MelvoZa.Package.Log;
using MelvoZa.Server.Core;
using MelvoZa.Server.Core.Model;
using MelvoZa.Transport.Preview;
using System.Threading.Tasks;

namespace MelvoZa.Transport.Downloader
{
    /// <summary>
    /// 分发文档下载
    /// </summary>
    public class PublishDownloader : DownloaderBase
    {
        public PublishDownloader() : base()
        {
            Code = PageHelper.GetFormValue("code", string.Empty);
            VerifyCode = PageHelper.GetQueryStringValue("verify", string.Empty);
        }

        public PublishDownloader(PublishDownloadInfo downloadInfo) : base(downloadInfo)
        {
            Code = downloadInfo.Code;
            VerifyCode = downloadInfo.VerifyCode;
        }

        public string Code { get; set; }
        public string VerifyCode { get; set; }

        protected override void SendDownloadMessage(DownloadDocInfo downloadDocInfo)
        {
            // Runs without being awaited, so the download carries on while the message is sent.
            // The message goes out only when NeedMessage is set and either no specific version was
            // requested (FileVerId 0) or the document is that version.
            Task.Factory.StartNew(() =>
            {
                if (NeedMessage)
                {
                    if (FileVerId == 0 || FileVerId == downloadDocInfo.FileVerId)
                    {
                        ExtUtils.Instance.EDoc2Api.SendDownloadMessage(Token, downloadDocInfo.FileId, false, UserHostAddress, Code);
                    }
                }
            });
        }

        public override DownloadInfo GetDownloadInfo()
        {
            var info = new PublishDownloadInfo();
            SetDownloadInfo(info);
            info.Code = Code;
            info.VerifyCode = VerifyCode;
            return info;
        }
    }
}
