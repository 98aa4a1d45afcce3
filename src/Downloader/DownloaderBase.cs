/*
 * Turns a region hash into a download. A downloader is built either from the current request or
 * from a stored DownloadInfo; Download then fetches the check result for RegionHash, runs the
 * Verification hook and hands over to WriteFile. Without a ZipGuid only the first checked document
 * is streamed to the response. With one, every document becomes an entry of
 * {TempPath}/{ZipGuid}.zip, written inline or on a background task, while a ZipStatus kept in the
 * static zipCache under ZipGuid records its progress. Each document is copied from storage to a
 * temp file, filtered, and written by a writer picked from the encryption engine; SetZipStatus has
 * to run before ZipFiles, which reads the status it creates.
 */
using Code_Expand;
using ICSharpCode.SharpZipLib.Zip;
using MelvoZa.Downloader.Model;
using MelvoZa.Encryption;
using MelvoZa.FDFS;
using MelvoZa.FileAgent;
using MelvoZa.Package.Cache;
using MelvoZa.Package.Cache.CacheDependency;
using MelvoZa.Package.Log;
using MelvoZa.RuleStorageService;
using MelvoZa.Server.Common;
using MelvoZa.Server.Core;
using MelvoZa.Transport.Preview;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelvoZa.Transport.Downloader
{
    /// <summary>
    /// Base of every downloader: checks the download, then writes its first document to the response, or,
    /// with a ZipGuid, packages every document into {TempPath}/{ZipGuid}.zip while a ZipStatus stands in zipCache.
    /// </summary>
    public abstract class DownloaderBase
    {
        /// <summary>
        /// Static, so every downloader instance shares it: ZipStatus objects keyed by ZipGuid, each
        /// stored with an expiry of CacheTime hours counted from its latest Add.
        /// </summary>
        private static EDoc2CacheManager zipCache = new EDoc2CacheManager("zipCache", true);
        /// <summary>
        /// Holds the DownloadInfo of background packagings, keyed by ZipGuid like zipCache;
        /// StartDownloadTask writes it before any work starts, so it exists even when the packaging
        /// later fails.
        /// </summary>
        private static EDoc2CacheManager downloadTaskCache = new EDoc2CacheManager(new CacheConfig { CacheName = "downloadTaskCache", EnableCSC = true, Appendonly = true });

        /// <summary>
        /// Reads the download from the current request.
        /// </summary>
        protected DownloaderBase()
        {
            // RegionHash is read through GetRequestValue, while the other values come from the
            // query string only; a missing fileVerId reads as 0 and a missing needMessage as
            // false.
            RegionHash = PageHelper.GetRequestValue("regionHash");
            FileVerId = PageHelper.GetQueryStringValue("fileVerId", 0);
            NotWatermark = PageHelper.GetQueryStringValue("notWatermark", string.Empty);
            Notfile = PageHelper.GetQueryStringValue("notfile", string.Empty);
            NeedMessage = PageHelper.GetQueryStringValue("needMessage", false);
            Token = ExtUtils.CurrentUserToken;
            // A connection with no known remote address gives an empty string rather than null.
            UserHostAddress = HttpContext.Current.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
            // A request without User-Agent gives an empty string here, so IsIE is false; Trident
            // also catches IE 11, whose agent string lacks MSIE.
            string userAgent = HttpContext.Current.Request.Headers["User-Agent"].ToString();
            IsIE = userAgent.Contains("MSIE") || userAgent.Contains("Trident");
        }

        /// <summary>
        /// Rebuilds the download from a stored DownloadInfo; no request is touched.
        /// </summary>
        protected DownloaderBase(DownloadInfo downloadInfo)
        {
            // Only the five values that SetDownloadInfo stores come back; Token, UserHostAddress,
            // NeedMessage and IsIE keep their defaults, and DownLoadCheckResult stays null until
            // StartDownloadTask fetches it.
            RegionHash = downloadInfo.RegionHash;
            FileVerId = downloadInfo.FileVerId;
            NotWatermark = downloadInfo.NotWatermark;
            Notfile = downloadInfo.Notfile;
            // The stored TaskId becomes ZipGuid, so a rebuilt downloader packages under the same
            // task id and zip name.
            ZipGuid = downloadInfo.TaskId;
        }

        public string RegionHash { get; set; }
        public int FileVerId { get; set; }
        public string NotWatermark { get; set; }
        public string Notfile { get; set; }
        public bool NeedMessage { get; set; }
        public string Token { get; set; }
        public string UserHostAddress { get; set; }
        public bool IsIE { get; set; }

        /// <summary>
        /// Task id of a packaging; empty for a download of one file.
        /// </summary>
        public string ZipGuid { get; set; }

        /// <summary>
        /// Packaging runs in the background and Download returns at once.
        /// </summary>
        public bool Async { get; set; }

        public ZipStatus ZipStatus { get; set; }

        protected DownLoadCheckResult DownLoadCheckResult { get; set; }

        /// <summary>
        /// 缓存时间,单位小时
        /// </summary>
        protected int CacheTime
        {
            // Expiry of both zipCache and downloadTaskCache entries; a value of 2 keeps a
            // ZipStatus readable for two hours after its latest Add.
            get { return DownloaderConfig.DownLoadFileCacheTime; }
        }

        protected string TempPath
        {
            get
            {
                // Resolved on every read: a relative setting, such as the default temp, is taken
                // against the process's current directory, and the folder is created when missing.
                // Program.cs reads the TempPath setting the same way and serves that folder under
                // /temp.
                string tempPath = Path.GetFullPath(PageHelper.GetConfigurationSettingsValue("TempPath", "temp"));
                if (!Directory.Exists(tempPath))
                    Directory.CreateDirectory(tempPath);
                return tempPath;
            }
        }

        /// <summary>
        /// Each subclass returns its own DownloadInfo type filled through SetDownloadInfo;
        /// StartDownloadTask stores the result in downloadTaskCache.
        /// </summary>
        public abstract DownloadInfo GetDownloadInfo();

        protected void SetDownloadInfo(DownloadInfo downloadInfo)
        {
            // These are exactly the fields the DownloadInfo constructor reads back, so a stored
            // task turns into an equal downloader apart from the request-only values.
            downloadInfo.RegionHash = RegionHash;
            downloadInfo.FileVerId = FileVerId;
            downloadInfo.NotWatermark = NotWatermark;
            downloadInfo.Notfile = Notfile;
            downloadInfo.TaskId = ZipGuid;
        }

        public async Task<int> Download()
        {
            // A non-success code from the check lookup is returned unchanged to the caller.
            int result = GetDownloadCheckInfo(out DownLoadCheckResult downLoadCheckResult);
            if (result != (int)Result.Success)
            {
                return result;
            }
            // A success code that comes with no check result still counts as a failure.
            if (downLoadCheckResult == null)
            {
                return (int)Result.DownloadRegionHashNull;
            }
            // Kept before Verification so overrides of it, and later WriteFile, can read the
            // check.
            DownLoadCheckResult = downLoadCheckResult;
            result = Verification();
            if (result != (int)Result.Success)
            {
                return result;
            }
            return await WriteFile();
        }

        protected virtual int GetDownloadCheckInfo(out DownLoadCheckResult downLoadCheckResult)
        {
            // Overridable so a subclass can fetch its check another way; the base asks the shared
            // DownloadManager downloader by RegionHash.
            return DownloadManager.Downloader.GetDownloadCheckInfo(RegionHash, out downLoadCheckResult);
        }

        protected virtual int Verification()
        {
            // Hook for subclasses to refuse a download after the check has passed; the base
            // accepts every one.
            return (int)Result.Success;
        }

        protected virtual async Task<int> WriteFile()
        {
            // A ZipGuid selects packaging even for a single document; without one only the first
            // document is sent.
            if (!string.IsNullOrEmpty(ZipGuid))
            {
                if (Async)
                {
                    // Returns before any zipping happens; progress can then be read only through
                    // the cached ZipStatus.
                    StartDownloadTask();
                    return (int)Result.Success;
                }
                // Inline packaging: the status is created first because ZipFiles returns early on
                // its Error state and otherwise updates it.
                SetZipStatus();
                return await ZipFiles();
            }
            var response = HttpContext.Current.Response;
            // Only DownloadDocInfos[0] is sent, so an empty list makes the indexer throw; the
            // callback sets the response Content-Type before WriteDocument writes the body.
            await WriteDocument(DownLoadCheckResult.DownloadDocInfos[0], response.Body, contentType => response.ContentType = contentType);
            return (int)Result.Success;
        }

        /// <summary>
        /// Stores the DownloadInfo under ZipGuid, so a lost status can be restarted, and packages in the background.
        /// </summary>
        public void StartDownloadTask()
        {
            // Stored first, with the same expiry as the status, so the task description exists
            // before the check or the packaging can fail.
            downloadTaskCache.Add(ZipGuid, GetDownloadInfo(), new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
            // A downloader rebuilt from DownloadInfo has no check yet; the lookup's code is not
            // looked at, and a null result becomes an Error status in SetZipStatus, at which
            // ZipFiles stops.
            if (DownLoadCheckResult == null)
            {
                GetDownloadCheckInfo(out DownLoadCheckResult downLoadCheckResult);
                DownLoadCheckResult = downLoadCheckResult;
            }
            SetZipStatus();
            // The request's context does not flow, so the packaging reads no request that has ended.
            using (ExecutionContext.SuppressFlow())
            {
                Task.Run(ZipFiles);
            }
        }

        private void SetZipStatus()
        {
            // Each call starts a fresh status in Waiting, replacing any earlier one stored under
            // the same ZipGuid.
            ZipStatus = new ZipStatus { ZipName = ZipGuid + ".zip", Status = "Waiting" };
            if (DownLoadCheckResult?.DownloadDocInfos == null)
            {
                // With no check or document list the error is recorded at once, and ZipFiles does
                // not get past its first test.
                ZipStatus.Status = "Error";
                ZipStatus.Ex = "download check not found";
            }
            else
            {
                ZipStatus.FileIds = DownLoadCheckResult.DownloadDocInfos.Select(d => d.FileId).ToList();
                // TotalSize is the sum of the document sizes, so 100 and 250 bytes give 350;
                // FileIds keeps the documents' order.
                ZipStatus.TotalSize = DownLoadCheckResult.DownloadDocInfos.Sum(d => d.FileSize);
            }
            // Added now so a status query sees Waiting, or the error, before the packaging begins.
            zipCache.Add(ZipGuid, ZipStatus, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
        }

        private async Task<int> ZipFiles()
        {
            // The Error set by SetZipStatus ends the call before the try, so no zip is written and
            // the finally does not store the status again.
            if (ZipStatus.Status == "Error")
            {
                return (int)Result.DownloadRegionHashNull;
            }
            try
            {
                ZipStatus.Status = "Zipping";
                // The name depends on ZipGuid alone, so a repeated task id overwrites the earlier
                // zip, since File.Create truncates an existing file.
                using (var zipStream = new ZipOutputStream(File.Create($"{TempPath}{Path.DirectorySeparatorChar}{ZipGuid}.zip")))
                {
                    foreach (var downloadDocInfo in DownLoadCheckResult.DownloadDocInfos)
                    {
                        // CurrentFileName names the entry being written, for status readers;
                        // entries keep the document names as they stand and the order of
                        // DownloadDocInfos.
                        ZipStatus.CurrentFileName = downloadDocInfo.FileName;
                        zipStream.PutNextEntry(new ZipEntry(downloadDocInfo.FileName));
                        // The callback is null because a zipped document's content type is not
                        // used.
                        await WriteDocument(downloadDocInfo, zipStream, null);
                        zipStream.CloseEntry();
                    }
                }
                // Set only after the using block has disposed the zip stream, which finishes the
                // archive and closes the file, so Complete means the zip is whole on disk.
                ZipStatus.Status = "Complete";
                return (int)Result.Success;
            }
            catch (Exception ex)
            {
                // Any failure, such as a storage download that fails in WriteDocument, ends the
                // whole packaging; the partly written zip stays in TempPath.
                LogManager.Error("DownloaderBase.ZipFiles", "ZipGuid:" + ZipGuid, ex.ToString());
                ZipStatus.Status = "Error";
                ZipStatus.Ex = ex.Message;
                return (int)Result.DownloadInnerError;
            }
            finally
            {
                // Runs after success and failure alike, storing the final status with a fresh
                // CacheTime expiry.
                zipCache.Add(ZipGuid, ZipStatus, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
            }
        }

        /// <summary>
        /// Reads the stored copy into TempPath, passes it through the file handle and writes it with the writer of
        /// the encryption engine; the temp copy is removed after.
        /// </summary>
        private async Task WriteDocument(DownloadDocInfo downloadDocInfo, Stream outputStream, Action<string> setContentType)
        {
            // A new GUID per call keeps concurrent downloads of the same version apart; fileVerId
            // 42 gives dl_, 32 hex digits, an underscore and 42.
            string tempFile = $"{TempPath}{Path.DirectorySeparatorChar}dl_{Guid.NewGuid():N}_{downloadDocInfo.FileVerId}";
            IFileAgent fileAgent = ExtUtils.CreateFileAgent();
            try
            {
                // Storage location handed to the file agent: the region comes from the check, the
                // platform and id from the document.
                RuleStorageResult rsr = new RuleStorageResult()
                {
                    RegionId = DownLoadCheckResult.RegionId,
                    RegionUrl = DownLoadCheckResult.RegionUrl,
                    RegionType = DownLoadCheckResult.RegionType,
                    StoragePlatform = downloadDocInfo.StoragePlatform,
                    StorageId = downloadDocInfo.StorageId
                };
                // The using closes the local copy before it is reopened for reading below.
                using (var fileOutput = fileAgent.OpenWriteLocalFile(tempFile))
                {
                    var fileAgentResult = await fileAgent.DownloadFileAsync(Token, ExtUtils.CurrentRegion.RegionId, new FAInput(downloadDocInfo.FileVerId, FileStorageType.FastDFS, rsr, ""), fileOutput);
                    if (!fileAgentResult.IsSuccess)
                    {
                        // Thrown so ZipFiles records an Error, or, for a single file, so control
                        // leaves Download before anything reaches the response; the finally still
                        // deletes the temp file.
                        throw new FileNotFoundException($"下载文件失败,fileVerId={downloadDocInfo.FileVerId}");
                    }
                }
                // The second branch serves a call with no current context, as on a background
                // packaging, and passes the watermark and file options in a dictionary instead.
                DownloadFileHandle fileHandle = HttpContext.Current != null
                    ? new DownloadFileHandle(downloadDocInfo.FileId, downloadDocInfo.FileVerId, HttpContext.Current, "", NotWatermark, Notfile)
                    : new DownloadFileHandle(downloadDocInfo.FileId, downloadDocInfo.FileVerId, new Dictionary<string, string> { { "notWatermark", NotWatermark }, { "notfile", Notfile } }, "", NotWatermark, Notfile);
                // The filtered stream is disposed when writing ends, before the finally deletes
                // the temp file.
                using (Stream stream = fileHandle.ProcessFilter(new FileStream(tempFile, FileMode.Open, FileAccess.Read)))
                {
                    ResultStream resultStream = fileHandle.ToResult(stream);
                    // Set before any data is written; in zipping the callback is null and the call
                    // is skipped.
                    setContentType?.Invoke(resultStream.ContentType);
                    EncryptedEngine encryptedEngine = new EncryptedEngine();
                    // Tipray as the engine's encryption name selects TiprayWriter; no encryption
                    // info, or any other name, selects NormalWriter.
                    WriterBase writer = encryptedEngine.EncryptInfo?.Name == "Tipray" ? new TiprayWriter() : new NormalWriter();
                    writer.Downloader = this;
                    // The message goes out only when WriteData reports true; a false result sends
                    // none and raises no error.
                    if (writer.WriteData(resultStream.StreamData, outputStream, downloadDocInfo.FileName, resultStream.ContentType, downloadDocInfo, encryptedEngine))
                    {
                        SendDownloadMessage(downloadDocInfo);
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike, so no temp copy outlives its call.
                if (File.Exists(tempFile)) File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Tells the main server that the document was downloaded, when the request asked for it.
        /// </summary>
        protected virtual void SendDownloadMessage(DownloadDocInfo downloadDocInfo)
        {
            // Sends the document's FileId with the client address captured when the downloader was
            // built.
            if (NeedMessage)
            {
                ExtUtils.Instance.EDoc2Api.SendDownloadMessage(Token, downloadDocInfo.FileId, false, UserHostAddress, string.Empty);
            }
        }
    }
}
