using System.Web;

namespace MelvoZa.Transport.UploadMiddleware
{
    /// <summary>
    /// 上传状态
    /// </summary>
    public enum UploadStatus
    {
        /// <summary>
        /// 开始
        /// </summary>
        Begin = 0,
        /// <summary>
        /// 上传中
        /// </summary>
        Uploading = 1,
        /// <summary>
        /// 上传异常
        /// </summary>
        Error = 2,
        /// <summary>
        /// 上传取消
        /// </summary>
        Cancel = 3,
        /// <summary>
        /// 上传结束
        /// </summary>
        End = 4
    }
}
