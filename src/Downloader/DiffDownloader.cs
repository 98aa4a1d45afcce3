/*
 * Builds a binary diff between two versions of a file so a client can download only the
 * difference. WriteFile stores a status record in a static cache under ZipGuid and starts a
 * background thread running BuildDiffFile, then returns at once. BuildDiffFile downloads the
 * source and target versions into temp files, runs xdelta3 to encode the diff, and re-adds a fresh
 * status record at each stage so progress can be read by ZipGuid. Verification and
 * GetDownloadCheckInfo supply and check the download check result that BuildDiffFile later reads
 * for region and storage data.
 */
using MelvoZa.Common.HttpRequest;
using MelvoZa.Downloader;
using MelvoZa.Downloader.Model;
using MelvoZa.FDFS;
using MelvoZa.FileAgent;
using MelvoZa.Package.Cache;
using MelvoZa.Package.Cache.CacheDependency;
using MelvoZa.Package.Log;
using MelvoZa.Region;
using MelvoZa.RuleStorageService;
using MelvoZa.Server.Core;
using MelvoZa.Server.Core.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelvoZa.Transport.Downloader
{
    public class DiffDownloader : DownloaderBase
    {
        /// <summary>
        /// 差异文件状态
        /// </summary>
        private DiffFileStatusInfo DiffFileStatusInfo;
        /// <summary>
        /// 源文件版本ID
        /// </summary>
        public int SourceFileVerId { get; set; }

        /// <summary>
        /// Reads sourceFileVerId from the request; a missing or non-numeric value leaves 0, which
        /// Verification rejects with a parameter error.
        /// </summary>
        public DiffDownloader()
        {
            int.TryParse(PageHelper.GetRequestValue("sourceFileVerId"), out int tempSourceFileVerId);
            SourceFileVerId = tempSourceFileVerId;
        }

        /// <summary>
        /// SourceFileVerId is not set here, so it stays 0 unless assigned after construction.
        /// </summary>
        public DiffDownloader(GeneralDownloadInfo downloadInfo) : base(downloadInfo)
        {

        }

        /// <summary>
        /// SetDownloadInfo fills the shared fields first; only the source version id is specific to
        /// the diff variant.
        /// </summary>
        public override DownloadInfo GetDownloadInfo()
        {
            DiffDownloadInfo downloadInfo = new DiffDownloadInfo();
            SetDownloadInfo(downloadInfo);
            downloadInfo.SourceFileVerId = SourceFileVerId;
            return downloadInfo;
        }
        /// <summary>
        /// Static, so one cache is shared by all instances; every entry below is keyed by ZipGuid
        /// and expires CacheTime hours after being added.
        /// </summary>
        private static EDoc2CacheManager DiffCache = new EDoc2CacheManager("diffDownloadCache", true);
        protected override async Task<int> WriteFile()
        {

            // Registered before the thread starts so that a status read right after WriteFile
            // returns already finds an entry.
            DiffFileStatusInfo = new DiffFileStatusInfo();
            DiffCache.Add(ZipGuid, DiffFileStatusInfo, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
            // The delegate does not wait on the Task returned by BuildDiffFile, so the thread ends
            // at the first incomplete await and the remaining work runs on continuations; errors
            // are recorded by BuildDiffFile's own catch.
            Thread thread = new Thread(delegate ()
            {
                BuildDiffFile();
            });
            thread.IsBackground = true;
            thread.Start();
            // Always 0: the real outcome of the diff is only visible through the cached status
            // record.
            return await Task.FromResult(0);
        }

        /// <summary>
        /// 生成差异
        /// </summary>
        private async Task BuildDiffFile()
        {
            DownLoadCheckResult downLoadCheckResultComm = DownLoadCheckResult;
            bool requiredPermission = downLoadCheckResultComm.RequiredPermission;
            // The first doc entry describes the target version and supplies its storage platform
            // and id further down.
            DownloadDocInfo downloadDocInfo = downLoadCheckResultComm.DownloadDocInfos[0];
            var sourceFilePath = string.Empty;
            var fileVerFilePath = string.Empty;
            var diffFilePath = string.Empty;
            // One file agent serves both downloads and is released in the finally block.
            IFileAgent fileAgent = ExtUtils.CreateFileAgent();
            try
            {
                #region 获取原始文件
                DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.GetSourceVer }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                // The check result only covers the target, so the source version's storage is
                // looked up separately; a non-zero return is stored as the error result.
                var res = ExtUtils.Instance.EDoc2Api.GetFileStorageInfo(Token, SourceFileVerId, ExtUtils.CurrentRegion.RegionId, out EDoc2FileStorageInfo storage);
                if (res != 0)
                {
                    LogManager.Error("差异下载", "下载源文件失败，源存储信息不存在", $"sFileVerId:{SourceFileVerId},tFileVerId={FileVerId}");
                    DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.Error, Result = res }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                    return;
                }
                RuleStorageResult rsr = new RuleStorageResult()
                {
                    RegionId = downLoadCheckResultComm.RegionId,
                    RegionUrl = downLoadCheckResultComm.RegionUrl,
                    RegionType = downLoadCheckResultComm.RegionType,
                    StoragePlatform = storage.StoragePlatform,
                    StorageId = storage.StorageId,
                };
                // Example: TempPath "/tmp", ZipGuid "abc", SourceFileVerId 12 gives
                // "/tmp/df_abc_s12".
                sourceFilePath = $"{TempPath}{Path.DirectorySeparatorChar}df_{ZipGuid}_s{SourceFileVerId}";

                // Clears a leftover file from an earlier run with the same ids before writing.
                if (File.Exists(sourceFilePath)) File.Delete(sourceFilePath);

                FAInput faInput = new FAInput(SourceFileVerId, FileStorageType.FastDFS, rsr, "");
                // The using block closes the local file before xdelta3 reads it later.
                using (var fileOutput = fileAgent.OpenWriteLocalFile(sourceFilePath))
                {
                    var fileAgentResult = await fileAgent.DownloadFileAsync(Token, ExtUtils.CurrentRegion.RegionId, faInput, fileOutput);
                    if (!fileAgentResult.IsSuccess)
                    {
                        DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.Error, Ex = $"下载源文件失败,sFileVerId={SourceFileVerId},tFileVerId={FileVerId}", Result = (int)EDoc2ErrorCode.下载源文件失败 }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                        LogManager.Error("差异下载", "下载源文件失败", $"sFileVerId={SourceFileVerId},tFileVerId={FileVerId}");
                        return;
                    }
                }
                #endregion

                #region 获取目标文件
                // Region fields come from the check result, but storage comes from the target doc
                // entry rather than the source lookup.
                DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.GetTargetVer }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                RuleStorageResult targetRsr = new RuleStorageResult()
                {
                    RegionId = downLoadCheckResultComm.RegionId,
                    RegionUrl = downLoadCheckResultComm.RegionUrl,
                    RegionType = DownLoadCheckResult.RegionType,
                    StoragePlatform = downloadDocInfo.StoragePlatform,
                    StorageId = downloadDocInfo.StorageId
                };
                // Same naming scheme as the source file, with FileVerId in place of the source id.
                fileVerFilePath = $"{TempPath}{Path.DirectorySeparatorChar}df_{ZipGuid}_s{FileVerId}";
                if (File.Exists(fileVerFilePath))
                    File.Delete(fileVerFilePath);
                FAInput fileVerIdInput = new FAInput(FileVerId, FileStorageType.FastDFS, targetRsr, "");
                using (var targetOutput = fileAgent.OpenWriteLocalFile(fileVerFilePath))
                {
                    var fileAgentResult = await fileAgent.DownloadFileAsync(Token, ExtUtils.CurrentRegion.RegionId, fileVerIdInput, targetOutput);
                    if (!fileAgentResult.IsSuccess)
                    {
                        DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.Error, Ex = $"下载目标文件失败,sFileVerId={SourceFileVerId},tFileVerId={FileVerId}", Result = (int)EDoc2ErrorCode.下载目标文件失败 }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                        LogManager.Error("差异下载", "下载目标文件失败", $"sFileVerId={SourceFileVerId},tFileVerId={FileVerId}");
                        return;
                    }
                }
                #endregion
                #region 生成差异
                DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.GeneratingDiff }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                // Example: "/tmp/df_abc_s12_t15.diff" for source version 12 and target version 15.
                diffFilePath = $"{TempPath}{Path.DirectorySeparatorChar}df_{ZipGuid}_s{ SourceFileVerId}_t{FileVerId}.diff";

                if (File.Exists(diffFilePath))
                    File.Delete(diffFilePath);

                // Makes sure the temp directory exists before xdelta3 writes into it.
                var dirPath = Path.GetDirectoryName(diffFilePath);
                if (!Directory.Exists(dirPath))
                    Directory.CreateDirectory(dirPath);



                // xdelta3 -e encodes and -s names the source, so the diff turns the source into
                // the target; paths are quoted so spaces survive.
                string formatStr = $" -e -s \"{sourceFilePath}\" \"{fileVerFilePath}\" \"{diffFilePath}\"";
                ExtUtils.ExecCmdForLinux("xdelta3", formatStr);
                // The command's result is not read here; success is judged only by whether the
                // diff file exists.
                if (!File.Exists(diffFilePath))
                {
                    DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.Error, Ex = $"生成差异文件失败,sFileVerId:{SourceFileVerId},tFileVerId={FileVerId}", Result = (int)EDoc2ErrorCode.差异文件生成失败 }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                    LogManager.Error("差异下载", "生成差异文件失败", $"sFileVerId={SourceFileVerId},tFileVerId={FileVerId}");
                    return;
                }
                #endregion
                // Updates the current status record in place and re-adds it; the file name lets a
                // later request locate the diff in TempPath.
                DiffFileStatusInfo.DiffFileName = Path.GetFileName(diffFilePath);
                DiffFileStatusInfo.Status = DiffFileStatus.Complete;
                DiffFileStatusInfo.Result = (int)EDoc2ErrorCode.Success;
                DiffCache.Add(ZipGuid, DiffFileStatusInfo, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
            }
            catch (Exception ex)
            {
                // Any exception in the stages above ends here as a diff-generation error carrying
                // the exception message.
                DiffCache.Add(ZipGuid, DiffFileStatusInfo = new DiffFileStatusInfo { Status = DiffFileStatus.Error, Ex = $"生成差异文件失败,sFileVerId:{SourceFileVerId},tFileVerId={FileVerId},{ex.Message}", Result = (int)EDoc2ErrorCode.差异文件生成失败 }, new ExpirationCacheDependency(TimeSpan.FromHours(CacheTime)));
                LogManager.Error("差异下载", $"生成差异文件失败,sFileVerId={SourceFileVerId},tFileVerId={FileVerId}", ex.ToString());
            }
            finally
            {
                // Temp inputs are removed in every outcome; the diff file is kept unless the final
                // status is Error, since a Complete status refers to it by name.
                if (!string.IsNullOrEmpty(sourceFilePath)) File.Delete(sourceFilePath);
                if (!string.IsNullOrEmpty(fileVerFilePath)) File.Delete(fileVerFilePath);
                if (!string.IsNullOrEmpty(diffFilePath) && DiffFileStatusInfo.Status == DiffFileStatus.Error)
                    File.Delete(diffFilePath);
                fileAgent = null;
            }
        }
        /// <summary>
        /// Rejects a missing source id, and one that differs from the id recorded when the download
        /// was checked.
        /// </summary>
        protected override int Verification()
        {
            if (SourceFileVerId == 0)
            {
                LogManager.Info("DiffDownloader", "未传入sourceFileVerId");
                return (int)EDoc2ErrorCode.参数不正确;
            }
            // Cast assumes the check result is the diff variant, as GetDownloadCheckInfo produces.
            var downLoadCheckResultComm = (DiffDownLoadCheckResult)DownLoadCheckResult;
            if (SourceFileVerId != downLoadCheckResultComm.SourceFileVerId)
            {
                LogManager.Info("DiffDownloader", string.Format("DiffDownloadCheck和DiffDownloaderTransport的SourceFileVerId参数不一致,ck_sVerId={0},tr_sVerId={1}", downLoadCheckResultComm.SourceFileVerId, SourceFileVerId));
                return (int)EDoc2ErrorCode.参数不正确;
            }
            return (int)EDoc2ErrorCode.Success;
        }

        protected override int GetDownloadCheckInfo(out DownLoadCheckResult downLoadCheckResult)
        {
            int result = 0;
            downLoadCheckResult = null;

            // A primary region using the out-of-process cache reads the check result directly;
            // every other case asks the API.
            if (ExtUtils.CurrentRegion.RegionType == RegionTypes.Primary && ExtUtils.PrimaryServerConfig.CacheModule == CacheModule.OutofProc)
            {
                var value = DownloadManager.DownloadInfoCache[RegionHash];
                if (value == null)
                {
                    return (int)EDoc2ErrorCode.文件验证下载凭据不存在或已经过期;
                }
                // The as cast yields null if the entry is another type, while the result stays 0.
                downLoadCheckResult = value as DiffDownLoadCheckResult;
            }
            else
            {
                IDictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("module", "RegionDocOperationApi");
                dict.Add("fun", "GetDownloadCheckInfo");
                dict.Add("regionHash", RegionHash);
                // isDiff asks the API for the diff form of the check result.
                dict.Add("isDiff", "true");

                ApiResult postdata = ExtUtils.Instance.EDoc2Api.Post(dict);

                if (postdata.Dict.TryGetValue("result", out var resultObj))
                {
                    // int.Parse throws if the value is not numeric; if there is no result key at
                    // all, 0 is returned with a null check result.
                    result = int.Parse(resultObj.ToString());
                    if (result == 0 && postdata.Dict.TryGetValue("data", out var dataObj))
                    {
                        downLoadCheckResult = JsonConvert.DeserializeObject<DiffDownLoadCheckResult>(dataObj.ToString());
                    }
                }
            }
            return result;
        }
    }
}
