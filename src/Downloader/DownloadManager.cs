/*
 * Routes download requests to one of the DownloaderBase subclasses, chosen from the current
 * request's form and query values, and resolves download check results for a region hash. Check
 * results come from a shared memory cache when the current region is Normal and the primary server
 * uses MemoryCache; otherwise they are fetched from the main server's RegionDocOperationApi and,
 * for large files, kept in a per-server cache. Zip and diff task status is read from named caches
 * by task id, and a zip task whose status is missing is restarted from its saved DownloadInfo.
 */
using Code_Expand;
using MelvoZa.Downloader.Model;
using MelvoZa.FileAgent;
using MelvoZa.Package.Cache;
using MelvoZa.Package.Cache.CacheDependency;
using MelvoZa.Package.Log;
using MelvoZa.Server.Common;
using MelvoZa.Server.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MelvoZa.Transport.Downloader
{
    /// <summary>
    /// The two static caches are picked by the same test in GetDownloadCheckInfo and
    /// RemoveDownloadCheckCache: DownloadInfoCache for a Normal region with MemoryCache,
    /// singleDownloadInfoCache for every other setup.
    /// </summary>
    public class DownloadManager
    {
        /// <summary>
        /// 下载检查信息缓存
        /// </summary>
        internal static EDoc2CacheManager DownloadInfoCache = new EDoc2CacheManager(new CacheConfig
        {
            CacheName = "DownloadInfoCache",
            Appendonly = true,
            EnableCSC = true
        });

        /// <summary>
        /// 单服务器缓存
        /// </summary>
        internal static EDoc2CacheManager singleDownloadInfoCache = new EDoc2CacheManager(new CacheConfig
        {
            CacheName = "singleDownloadInfoCache",
            Appendonly = true,
            EnableCSC = true
        });

        /// <summary>
        /// Lazily created shared instance; DownloadManager has no instance fields, and a new
        /// downloader is created for each call.
        /// </summary>
        private static DownloadManager _obj = null;
        public static DownloadManager Downloader
        {
            get
            {
                return _obj ?? (_obj = new DownloadManager());
            }
        }

        /// <summary>
        /// 下载文档或打包生成zip文档
        /// </summary>
        /// <returns></returns>
        public async Task<int> Download()
        {
            int result = 0;
            // Any exception from choosing or running the downloader is logged and turned into
            // DownloadUnKnownError, so callers always get a result code.
            try
            {
                result = await GetDownloader().Download();
            }
            catch (Exception ex)
            {
                LogManager.Error("", "DownloadManager " + ex.ToString());
                result = (int)Result.DownloadUnKnownError;
            }
            return result;
        }
        /// <summary>
        /// 后台打包
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<int> Download(string guid, bool async = true)
        {
            int result = 0;
            try
            {
                DownloaderBase downloader = GetDownloader();
                // ZipGuid and Async have to be set before Download runs, since GetDownloader
                // returns a new downloader each time.
                downloader.ZipGuid = guid;
                downloader.Async = async;
                result = await downloader.Download();
            }
            catch (Exception ex)
            {
                LogManager.Error("", "DownloadManager 出错了" + ex.ToString());
                result = (int)Result.DownloadUnKnownError;
            }
            return result;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins: a code form value means a
        /// publish download, then mailCode, msgId with msgType, or ExtUtils.IsAttachment means an
        /// attachment download, then shareCode, then sourceFileVerId for a diff download; anything
        /// else is a general download. A request carrying both code and shareCode is therefore
        /// handled as a publish download.
        /// </summary>
        private DownloaderBase GetDownloader()
        {
            DownloaderBase downloader = null;

            if (!string.IsNullOrEmpty(PageHelper.GetFormValue("code", string.Empty)))//分发
            {
                downloader = new PublishDownloader();
            }
            else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Query["mailCode"]) ||
                (!string.IsNullOrEmpty(HttpContext.Current.Request.Query["msgId"])
                      && !string.IsNullOrEmpty(HttpContext.Current.Request.Query["msgType"]))
                || ExtUtils.IsAttachment)//附件分享
            {
                downloader = new AttachmentDownloader();
            }
            else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Query["shareCode"]))//外发分享
            {
                downloader = new ShareDownloader();
            }
            else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Query["sourceFileVerId"]))
            {
                downloader = new DiffDownloader();
            }
            else
            {
                downloader = new GeneralDownloader();
            }
            return downloader;
        }

        /// <summary>
        /// Accepts two hash forms. A hash containing "|" or exactly 33 characters is reusable: its
        /// region hash is the part before the first "|" ("A|B" gives "A") or its first 32
        /// characters, and the cached entry is kept. Any other hash is one-time and its entry is
        /// removed once read. Returns a Result code, with downLoadCheckResult set on success.
        /// </summary>
        internal int GetDownloadCheckInfo(string hash, out DownLoadCheckResult downLoadCheckResult)
        {
            downLoadCheckResult = null;

            if (hash.Contains("|") || (hash.Length == 33))
            {
                string[] hashs = null;
                if (hash.Length == 33)
                {
                    hashs = new string[] { hash.Substring(0, 32), "" };
                }
                else
                {
                    hashs = hash.Split("|");
                }
                string regionHash = hashs[0];
                string hashkey = hashs[1];
                try
                {
                    if (ExtUtils.CurrentRegion.RegionType == Region.RegionTypes.Normal && ExtUtils.PrimaryServerConfig.CacheModule == Server.Core.Model.CacheModule.MemoryCache)
                    {
                        var cachedResult = DownloadInfoCache[regionHash];
                        if (cachedResult == null)
                        {
                            return (int)Result.DownloadRegionHashNull;
                        }
                        // An entry of any other type is reported as DownloadRegionHashNull, the
                        // same as a miss.
                        downLoadCheckResult = cachedResult as DownLoadCheckResult;
                        if (downLoadCheckResult != null)
                        {
                            ExpirationCacheDependency cacheDependency = null;
                            // Re-adding renews the entry's lifetime on each use: one day when the
                            // first document is under 1 GiB (1073741824 bytes), two days
                            // otherwise. An empty DownloadDocInfos list throws here and ends in
                            // the catch below as DownloadInnerError.
                            if (downLoadCheckResult.DownloadDocInfos[0].FileSize < 1024L * 1024L * 1024L)//1G
                            {
                                cacheDependency = new ExpirationCacheDependency(TimeSpan.FromDays(1));
                            }
                            else
                            {
                                cacheDependency = new ExpirationCacheDependency(TimeSpan.FromDays(2));
                            }
                            DownloadInfoCache.Add(regionHash, downLoadCheckResult, cacheDependency);
                        }
                        else
                        {
                            return (int)Result.DownloadRegionHashNull;
                        }

                    }
                    else
                    {
                        // On a local miss the main server is asked without deleting its entry, so
                        // the same hash can be resolved again later.
                        downLoadCheckResult = singleDownloadInfoCache[regionHash] as DownLoadCheckResult;
                        if (downLoadCheckResult == null)
                        {
                            int result = GetDownloadCheckInfo(regionHash, false, out downLoadCheckResult);
                            if (result != 0)
                            {
                                return result;
                            }
                            // Only results whose first document exceeds 10 MiB (10485760 bytes)
                            // are cached locally, for two hours; smaller ones are fetched from the
                            // main server on every call.
                            if (downLoadCheckResult.DownloadDocInfos != null && downLoadCheckResult.DownloadDocInfos.Count > 0 && downLoadCheckResult.DownloadDocInfos[0].FileSize > 10 * 1024 * 1024)
                            {
                                if (downLoadCheckResult != null)
                                {
                                    singleDownloadInfoCache.Add(regionHash, downLoadCheckResult, new ExpirationCacheDependency(TimeSpan.FromHours(2)));
                                }
                                else
                                {
                                    return (int)Result.DownloadRegionHashNull;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Error("GetDownloadCheckInfo", ex.Message + "regionHash:{" + hash + "}", ex.ToString());
                    return (int)Result.DownloadInnerError;
                }
                return (int)Result.Success;
            }
            else
            {
                // In the one-time form the shared memory entry is removed right after it is read,
                // so a second call with the same hash gets DownloadRegionHashNull.
                if (ExtUtils.CurrentRegion.RegionType == Region.RegionTypes.Normal && ExtUtils.PrimaryServerConfig.CacheModule == Server.Core.Model.CacheModule.MemoryCache)
                {
                    var memResult = DownloadInfoCache[hash];
                    if (memResult == null)
                    {
                        return (int)Result.DownloadRegionHashNull;
                    }
                    downLoadCheckResult = memResult as DownLoadCheckResult;
                    DownloadInfoCache.Remove(hash);
                }
                else
                {
                    // Asks the server to delete its entry and gives its result code.
                    return GetDownloadCheckInfo(hash, true, out downLoadCheckResult);
                }
            }
            return (int)Result.Success;
        }

        /// <summary>
        /// 检查下载权限，获取下载信息
        /// </summary>
        /// <param name="regionHashKey"></param>
        /// <param name="downLoadCheckResult"></param>
        /// <returns></returns>
        private int GetDownloadCheckInfo(string regionHashKey, bool delCache, out DownLoadCheckResult downLoadCheckResult)
        {
            downLoadCheckResult = null;
            int result = 0;
            IDictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("module", "RegionDocOperationApi");
            dict.Add("fun", "GetDownloadCheckInfo");
            dict.Add("regionHash", regionHashKey);
            if (delCache)
            {
                dict.Add("delCache", "true");
            }
            var postdata = ExtUtils.Instance.EDoc2Api.Post(dict, string.Empty, string.Empty);
            if (postdata.Dict != null)
            {
                object tempresult;
                if (postdata.Dict.TryGetValue(Package.Server.Const.PARAM_RESULT, out tempresult))
                {
                    result = int.Parse(tempresult.ToString());
                    if (result == (int)Result.Success)
                    {
                        object tempdata;
                        if (postdata.Dict.TryGetValue(Package.Server.Const.PARAM_DATA, out tempdata))
                        {
                            downLoadCheckResult = JsonConvert.DeserializeObject<DownLoadCheckResult>(tempdata.ToString());
                        }
                    }
                }
            }
            else
            {
                result = (int)Result.DownloadApiExceptionError;
                LogManager.Info("GetDownloadCheckInfo202==>RegionDocOperationApi.GetDownloadCheckInfo", "transport不能访问主服务");
            }
            return result;
        }

        /// <summary>
        /// Uses the same region and cache-module test as GetDownloadCheckInfo, so it removes the
        /// entry from the cache that method filled.
        /// </summary>
        internal void RemoveDownloadCheckCache(string regionHashKey)
        {
            if (ExtUtils.CurrentRegion.RegionType == Region.RegionTypes.Normal && ExtUtils.PrimaryServerConfig.CacheModule == Server.Core.Model.CacheModule.MemoryCache)
            {
                DownloadInfoCache.Remove(regionHashKey);
            }
            else
            {
                singleDownloadInfoCache.Remove(regionHashKey);
            }
        }

        /// <summary>
        /// Parses a hash the same way GetDownloadCheckInfo does: "A|B" gives "A", a 33-character
        /// hash gives its first 32 characters, and any other hash is returned unchanged. The two
        /// parsers have to stay in step so the cache keys match.
        /// </summary>
        internal string GetRegionHashKey(string regionHash)
        {
            if (regionHash.Contains("|") || (regionHash.Length == 33))
            {
                string[] hashs = null;
                if (regionHash.Length == 33)
                {
                    hashs = new string[] { regionHash.Substring(0, 32), "" };
                }
                else
                {
                    hashs = regionHash.Split("|");
                }
                return hashs[0];
            }
            return regionHash;
        }

        /// <summary>
        /// Returns the zip task's status from zipCache; if none is stored, the task is rebuilt and
        /// started again through RestartDownloadTask. Any exception, including a missing saved task
        /// or a cached value of another type, is logged and gives null.
        /// </summary>
        public ZipStatus GetZipStatus(string taskId)
        {
            try
            {
                var data = new EDoc2CacheManager("zipCache", true).Get(taskId);
                ZipStatus zipStatus = (ZipStatus)data;
                if (zipStatus == null)
                {
                    zipStatus = RestartDownloadTask(taskId);
                }
                return zipStatus;
            }
            catch (Exception ex)
            {
                LogManager.Error("", "DownloadManager GetZipStatus 出错了" + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Reads the diff task status from diffDownloadCache; a missing entry gives null, and any
        /// exception is logged and also gives null.
        /// </summary>
        public DiffFileStatusInfo GetDiffDownloadStatus(string taskId)
        {
            try
            {
                var data = new EDoc2CacheManager("diffDownloadCache", true).Get(taskId);
                return (DiffFileStatusInfo)data;
            }
            catch (Exception ex)
            {
                LogManager.Error("", "DownloadManager.GetDiffDownloadStatus error, taskId:" + taskId, ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a downloader from the DownloadInfo saved under taskId in downloadTaskCache,
        /// picking the constructor by the info's runtime type. It then starts the task and returns
        /// whatever zipCache holds for taskId afterwards, or null if nothing is stored there. Only
        /// publish, attachment, share and general infos can be restarted; any other type, such as
        /// DiffDownloadInfo, throws ArgumentException, and so does a missing entry.
        /// </summary>
        public ZipStatus RestartDownloadTask(string taskId)
        {
            var cache = new EDoc2CacheManager(new CacheConfig { CacheName = "downloadTaskCache", EnableCSC = true, Appendonly = true });
            DownloadInfo downloadInfo = cache[taskId] as DownloadInfo;
            if (downloadInfo == null)
            {
                throw new ArgumentException("downloadTaskCache 中找不到taskId：" + taskId + "的信息");
            }
            DownloaderBase downloader = null;
            if (downloadInfo is PublishDownloadInfo)
            {
                downloader = new PublishDownloader(downloadInfo as PublishDownloadInfo);
            }
            else if (downloadInfo is AttachmentDownloadInfo)
            {
                downloader = new AttachmentDownloader(downloadInfo as AttachmentDownloadInfo);
            }
            else if (downloadInfo is ShareDownloadInfo)
            {
                downloader = new ShareDownloader(downloadInfo as ShareDownloadInfo);
            }
            else if (downloadInfo is GeneralDownloadInfo)
            {
                downloader = new GeneralDownloader(downloadInfo as GeneralDownloadInfo);
            }
            else
            {
                throw new ArgumentException("无法创建" + downloadInfo.GetType().Name + "的downloader");
            }
            downloader.StartDownloadTask();
            var data = new EDoc2CacheManager("zipCache", true).Get(taskId);
            return data as ZipStatus;
        }
    }
}
