/*
 * Takes one chunk, or a whole file, of a region upload from a parsed multipart form, checks it
 * against region-hash metadata, and writes it to storage through a multi-thread write stream from
 * the file agent. The constructor turns form fields into Paramater, calls Verify to load or decode
 * the RegionHashInfo, and can finish early through the primary server's second-pass (md5) check.
 * StartTransfer then picks a path by chunk position: single chunk, chunk 0, a middle chunk or the
 * last chunk. Requests for the same upload share state through static caches keyed by
 * RegionHashKey: metadata, a hot flag, an error flag and a sorted set of written chunk indexes.
 * Close reports completion to the primary server, and RemoveCache clears those entries.
 */
using MelvoZa.Common;
using MelvoZa.FileAgent;
using MelvoZa.Package.Cache;
using CacheDependency = MelvoZa.Package.Cache.CacheDependency;
using MelvoZa.Package.Log;
using MelvoZa.Region;
using MelvoZa.Server.Core;
using MelvoZa.Transport.ExternalAccess;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static MelvoZa.Common.HttpRequest.ApiRequest;

namespace MelvoZa.Transport.UploadMiddleware
{
    /// <summary>
    /// 上传的线程
    /// </summary>
    class UploadThreadMonitor
    {
        /// <summary>
        /// Controller segment used in every ApiRequest.Post this class sends to the primary server.
        /// </summary>
        private const string ControllerName = "WebCore";
        /// <summary>
        /// Set by PutChunk from the storage stream after chunk 0 is written. StartTransfer copies
        /// it into UploadData.StoragePath and re-caches it, so streams opened for later chunks use
        /// the real path.
        /// </summary>
        private string FileAbsolutePath = string.Empty;

        #region Cache
        /// <summary>
        /// Key RegionHashKey, value the RegionHashInfo decoded on the first request, kept for 3
        /// days. A hit in Verify is what marks a request as a resume.
        /// </summary>
        internal static EDoc2CacheManager UploadingCache = new EDoc2CacheManager(new CacheConfig()
        {
            CacheName = "uploadingCache",
            Appendonly = true,
            EnableCSC = true
        });
        /// <summary>
        /// Key：RegionHash Value:bool
        /// </summary>
        internal static EDoc2CacheManager HotCache = new EDoc2CacheManager(new CacheConfig()
        {
            CacheName = "multiThreadHotCache",
            Appendonly = true,
            EnableCSC = true
        });
        /// <summary>
        /// Key：RegionHash Value:bool
        /// </summary>
        public static EDoc2CacheManager ErrorCache = new EDoc2CacheManager(new CacheConfig()
        {
            CacheName = "multiThreadErrorCache",
            Appendonly = true,
            EnableCSC = true
        });
        /// <summary>
        /// 接收的chunkindex集合
        /// </summary>
        internal static EDoc2CacheManager ServerReceivedChunkIndexCache = new EDoc2CacheManager("serverReceivedChunkIndex", false);

        #endregion

        /// <summary>
        /// Comes from UploadingCache on resume, otherwise decoded from RegionHash. It supplies the
        /// file id, version, size and storage target.
        /// </summary>
        internal RegionHashInfo UploadData;
        /// <summary>
        /// 上传的进度
        /// </summary>
        internal UploadProgress UploadProgress { get; set; }
        /// <summary>
        /// 上传的参数
        /// </summary>
        internal UploadMiddlewareParamater Paramater { get; private set; }

        /// <summary>
        /// True when an earlier request for the same RegionHashKey already stored metadata in
        /// UploadingCache.
        /// </summary>
        internal bool IsResume { get; set; }
        /// <summary>
        /// Result of the second-pass check. When true, the constructor has already closed the
        /// upload and marked progress as finished.
        /// </summary>
        internal bool CurrentHot { get; set; }

        /// <summary>
        /// Body of this chunk. StartTransfer or PutChunk disposes it in a using block, so it can be
        /// read only once.
        /// </summary>
        internal Stream RequestStream { get; private set; }

        /// <summary>
        /// Throws if regionHash is missing or has no '|', and throws from Verify if the metadata
        /// does not match. The size field is read without a key check, so the form must contain it.
        /// </summary>
        public UploadThreadMonitor(string uploadId, ref KeyValueAccumulator formAccumulator, UploadProgress uploadProgress, Stream requestStream)
        {
            RequestStream = requestStream;

            string fileName = string.Empty;
            if (formAccumulator.GetResults().ContainsKey("fileName"))
            {
                fileName = formAccumulator.GetResults()["fileName"].ToString();
            }

            UploadProgress = uploadProgress;
            UploadProgress.FileName = fileName;
            UploadProgress.Status = UploadStatus.Uploading;
            // Progress is published with the file name and Uploading status before any check
            // below, so a request that later throws still leaves this state behind.
            UploadProgress.Push();

            bool undoOfError = true;
            // undoOfError defaults to true. If TryParse fails it also sets the value to false, so
            // the next line resets it to true.
            if (formAccumulator.GetResults().ContainsKey("undoOfError") && !bool.TryParse((string)formAccumulator.GetResults()["undoOfError"], out undoOfError))
            {
                undoOfError = true;
            }

            string regionHash = string.Empty;
            if (formAccumulator.GetResults().ContainsKey("regionHash"))
            {
                regionHash = formAccumulator.GetResults()["regionHash"].ToString();
            }
            if (string.IsNullOrEmpty(regionHash))
            {
                LogManager.Info("regionHash参数为空");
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            // The expected form is "key|payload". The key becomes RegionHashKey for every cache
            // entry, the payload is the Base64 JSON decoded in Verify, and any further segments
            // are ignored.
            string[] regionHashs = regionHash.Split("|");
            if (regionHashs.Length < 2)
            {
                LogManager.Info($"regionHash不带|======" + regionHash);
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            string hashKey = regionHashs[0];
            string hashValue = regionHashs[1];

            long pSize = PageHelper.GetStringValue(formAccumulator.GetResults()["size"].ToString(), 0);

            //当前块
            int chunk = 0;
            if (formAccumulator.GetResults().ContainsKey("chunk"))
            {
                chunk = int.Parse((string)formAccumulator.GetResults()["chunk"]);
            }

            //每个块的大小
            long chunkSize = 0;
            //如果没有chunks,说明要么是文件夹，要么是秒传，要么是直接传
            if (!formAccumulator.GetResults().ContainsKey("chunks"))
            {
                chunkSize = pSize;
            }
            if (formAccumulator.GetResults().ContainsKey("chunkSize"))
            {
                chunkSize = long.Parse((string)formAccumulator.GetResults()["chunkSize"]);
            }
            // Example: size 10,000,000 with chunkSize 4,194,304 gives ceil(2.38) = 3 chunks. When
            // chunkSize is 0, Chunks is 1.
            int chunks = chunkSize > 0 ? (int)Math.Ceiling((decimal)pSize / chunkSize) : 1;

            //块位移大小
            long blockSize = 0;
            // Without a chunks field, blockSize defaults to the whole size. An explicit blockSize
            // field always overrides that default.
            if (!formAccumulator.GetResults().ContainsKey("chunks"))
            {
                blockSize = pSize;
            }
            if (formAccumulator.GetResults().ContainsKey("blockSize"))
            {
                blockSize = long.Parse((string)formAccumulator.GetResults()["blockSize"]);
            }

            string fileMd5 = string.Empty;
            if (formAccumulator.GetResults().ContainsKey("fileMd5"))//用来判断tdupload是否秒传
            {
                fileMd5 = formAccumulator.GetResults()["fileMd5"].ToString();
            }

            // Progress is reloaded and Tag reset to "false". Only the second-pass branch below
            // sets it to "true".
            UploadProgress = uploadProgress.Fetch();
            UploadProgress.Tag = "false";
            UploadProgress.Push();
            // Hash keeps the full "key|payload" string for server calls, while RegionHash and
            // RegionHashKey hold the split parts.
            UploadMiddlewareParamater pt = new UploadMiddlewareParamater()
            {
                Length = pSize,
                Chunk = chunk,
                Chunks = chunks,//总块数
                ChunkSize = chunkSize,
                FileName = fileName,
                BlockSize = blockSize,
                FileMd5 = fileMd5,
                Hash = regionHash,
                RegionHash = hashValue,
                RegionHashKey = hashKey,
                UndoOfError = undoOfError
            };
            Paramater = pt;
            // Must run after Paramater is assigned, because Verify reads it and fills UploadData.
            Verify();



            #region 秒传
            // The second-pass check runs only when the config enables it and the client sent an
            // md5.
            if (ExtUtils.PrimaryServerConfig.CFSecondPass && !string.IsNullOrEmpty(fileMd5))
            {
                CurrentHot = this.CheckSecondPass();

                if (CurrentHot)
                {
                    // Close(false) leaves the caches in place. The RemoveCache call below then
                    // clears metadata, the error flag and chunk indexes but keeps the hot flag, so
                    // IsHot stays true for 20 minutes.
                    this.Close(false);

                    HotCache.Add(this.HotKey, "true", new CacheDependency.ExpirationCacheDependency(DateTime.Now.AddMinutes(20)));
                    UploadProgress = UploadProgress.Fetch();
                    this.UploadProgress.Percent = 100;
                    this.UploadProgress.Status = UploadStatus.End;
                    //tdupload毫秒级的上传，完成时间快于OnCompleted事件处理，所以强制将Tag置为true
                    this.UploadProgress.Tag = "true";
                    this.UploadProgress.Push();

                    RemoveCache(true, false, false, true, true);
                    return;
                }
            }
            #endregion
        }
        /// <summary>
        /// 验证
        /// </summary>
        private void Verify()
        {
            // On a hit the cached RegionHashInfo is reused. On a miss the payload is decoded and
            // cached.
            var oUploadData = UploadingCache[Paramater.RegionHashKey];
            IsResume = oUploadData != null;
            //续传，z存在缓存中
            if (IsResume)
            {
                if (oUploadData == null)
                {
                    throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
                }
                UploadData = oUploadData as RegionHashInfo;
            }
            else
            {
                try
                {
                    // The payload is decoded from Base64 and parsed as JSON, then cached for 3
                    // days. A decode or parse failure is logged and rethrown.
                    string t = Cryptography.DecodingFromBase64(Paramater.RegionHash);
                    UploadData = JsonConvert.DeserializeObject<RegionHashInfo>(t);
                    UploadingCache.Add(Paramater.RegionHashKey, UploadData, new CacheDependency.ExpirationCacheDependency(DateTime.Now.AddDays(3)));
                }
                catch (Exception ex)
                {
                    LogManager.Info("PostedFile-->Cryptography.ThreeDesDecryptHEX(" + Paramater.RegionHash + ")");
                    throw ex;
                }
            }
            if (UploadData == null)
            {
                LogManager.Info($"UploadData is null");
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            // The storage path in the decoded metadata must lie under the storage root, otherwise
            // the request is rejected.
            if (!PostedFileBase.IsInStorageRoot(UploadData.StoragePath))
            {
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            //多线程上传时，check传入的大小和第二步的大小不一致,两步都是当前Multithread
            if (UploadData.FileSize != Paramater.Length)
            {
                LogManager.Info($"多线程上传时，check传入的大小和第二步的大小不一致,UploadData.FileSize:{UploadData.FileSize},Length:{Paramater.Length},VerID:{UploadData.FileVerId}");
                throw new Exception(((int)EDoc2ExternalAccessCode.FileSizeErrorOfCheckStep).ToString());
            }

            // A request for a chunk above 0 must find existing metadata. Only chunk 0 may arrive
            // without it.
            if (Paramater.Chunk > 0 && !IsResume)
            {
                LogManager.Info($"多PostFile --> Chunk>0 not resume fileId={UploadData.FileId},verId={UploadData.FileVerId},ChunkSize:{Paramater.ChunkSize},第{Paramater.Chunk}块,storagePath:{UploadData.StoragePath},storagePlatform:{UploadData.StoragePlatform},fileName:{Paramater.FileName}");
                throw new Exception(4310.ToString());
            }
        }

        #region FileAgent

        /// <summary>
        /// Cache key of the hot flag, e.g. "abc" gives "abc_IsHot".
        /// </summary>
        internal string HotKey
        {
            get
            {
                return Paramater.RegionHashKey + "_IsHot";
            }
        }

        /// <summary>
        /// 创建独立的
        /// </summary>
        /// <returns></returns>
        private async Task<Stream> OutputStream()
        {
            //生成访问该项目文件的一些参数
            FAInput fAInput = null;
            IFileAgent fa = ExtUtils.CreateFileAgent();

            
            #region 初始化fInput

            RuleStorageService.RuleStorageResult ruleResult = new RuleStorageService.RuleStorageResult
            {
                RegionId = UploadData.RegionId,
                RegionType = UploadData.RegionId == 1 ? Region.RegionTypes.Primary : Region.RegionTypes.Secondary,
                RegionUrl = UploadData.RegionUrl,
                StorageId = UploadData.StorageId,
                StoragePlatform = UploadData.StoragePlatform
            };
            FDFS.EDoc2FileStorageInfo edfsInfo = new FDFS.EDoc2FileStorageInfo();
            edfsInfo.StoragePath = UploadData.StoragePath;
            edfsInfo.FileEntityId = UploadData.FileEntityId;
            edfsInfo.FileMd5 = Paramater.FileMd5;
            edfsInfo.FileName = Paramater.FileName;
            edfsInfo.FileSize = UploadData.FileSize;
            edfsInfo.StoragePlatform = UploadData.StoragePlatform;
            edfsInfo.FileStorageType = FDFS.FileStorageType.SIGNLE;
            edfsInfo.FileVerId = UploadData.FileVerId;
            edfsInfo.StorageId = UploadData.StorageId;
            edfsInfo.RegionId = ruleResult.RegionId;
            string fExtName = System.IO.Path.GetExtension(Paramater.FileName);
            Document.IEDoc2FileVer document = new Document.IEDoc2FileVer()
            {
                File_Id = UploadData.FileId,
                File_Size = UploadData.FileSize,
                File_VerId = UploadData.FileVerId,
                FilePhyStorageName = "",
                File_VerName = Paramater.FileName,
                File_VerExtName = fExtName
            };

            fAInput = new FileAgent.FAWriteFileInput(edfsInfo, document, ruleResult)
            {
                FileId = UploadData.FileId
            };
            #endregion

            return await fa.OpenMultiThreadWriteAsync(fAInput);
        }

        /// <summary>
        /// Each flag selects one cache to clear for this RegionHashKey. Errors are logged and not
        /// rethrown, so cleanup does not fail the request.
        /// </summary>
        internal void RemoveCache(bool rmUploadingCache = true, bool rmMultiThreadCache = true, bool rmHotCache = true, bool rmErrorCache = true, bool rmChunkIndex = true)
        {
            try
            {
                string rawKey = Paramater.RegionHashKey;
                if (rmUploadingCache)
                {
                    UploadingCache.Remove(rawKey);
                }
                if (rmHotCache)
                {
                    HotCache.Remove(HotKey);
                }
                if (rmErrorCache)
                {
                    ErrorCache.Remove(rawKey);
                }
                if (rmChunkIndex)
                {
                    ServerReceivedChunkIndexCache.ZDel(rawKey);
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("UploadThreadMonitor.RemoveCache", ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// 获取token
        /// </summary>
        public string UploadToken
        {
            get
            {
                string result = string.Empty;
                // The query-string token wins. The cookie is used only when the query has none,
                // and the result is an empty string when neither exists.
                string header = (string)Code_Expand.HttpContext.Current.Request.Query["token"];

                if (!string.IsNullOrEmpty(header))
                {
                    result = header;
                    return result;
                }

                string cookie = Code_Expand.HttpContext.Current.Request.Cookies["token"];

                if (!string.IsNullOrEmpty(cookie))
                {
                    result = cookie;
                }
                return result;
            }
        }


        /// <summary>
        /// 最后一个块出现问题，撤销创建
        /// </summary>
        internal void UndoCreateFile()
        {
            // Runs only for a new file (not IsUpdate) when the client allowed undo. Failures of
            // the server call are swallowed.
            if (!UploadData.IsUpdate && Paramater.UndoOfError)
            {
                string regionHash = Paramater.Hash;
                IDictionary<string, string> args = new Dictionary<string, string>();
                args.Add("module", "RegionDocOperationApi");
                args.Add("fun", "UndoCreateFile");
                args.Add("regionHash", regionHash);
                try
                {
                    MelvoZa.Common.HttpRequest.ApiRequest.Post(ExtUtils.PrimaryUrl, ControllerName, args);
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// 关闭流
        /// </summary>
        internal void Close(bool clearCache)
        {
            // Posts Close for this regionHash with the caller's token. It throws the raw body if
            // the response has no Dict, then a non-empty msg, then a non-zero result code. Caches
            // are cleared only when none of these threw and clearCache is true.
            string token = this.UploadToken;
            (int code, string msg)? data = null;
            IDictionary<string, string> args = new Dictionary<string, string>();
            args.Add("module", "RegionDocOperationApi");
            args.Add("fun", "Close");
            args.Add("regionHash", this.Paramater.Hash);
            args.Add("token", token);
            var result = MelvoZa.Common.HttpRequest.ApiRequest.Post(ExtUtils.PrimaryUrl, ControllerName, args);
            int resultCode = 0;
            string resultMsg = string.Empty;
            if (result.Dict == null)
            {
                string raw = result.RawData ?? "";
                LogManager.Error("PostedFileMethod.Close", "primaryRegionUrl:" + ExtUtils.PrimaryUrl + " -- result.RawData: " + raw);
                throw new Exception(raw);
            }
            if (result.Dict.TryGetValue("result", out var rs))
            {
                resultCode = int.Parse(rs.ToString());
            }
            if (result.Dict.TryGetValue("msg", out var ms))
            {
                resultMsg = ms.ToString();
            }

            data = (resultCode, resultMsg);
            if (!string.IsNullOrEmpty(data.Value.msg))
            {
                throw new Exception(data.Value.msg);
            }

            if (data.Value.code != 0)
            {
                throw new Exception(data.Value.code.ToString());
            }

            if (clearCache)
            {
                this.RemoveCache();
            }
        }

        /// <summary>
        /// 检查第二秒传
        /// </summary>
        internal bool CheckSecondPass()
        {
            // Returns true only when the response contains isSecondPass and it converts to true. A
            // missing Dict or key gives false.
            string md5 = this.Paramater.FileMd5;
            bool isHot = false;
            string regionHash = Paramater.Hash;

            IDictionary<string, string> args = new Dictionary<string, string>();
            args.Add("module", "RegionDocOperationApi");
            args.Add("fun", "CheckSecondPass");
            args.Add("regionHash", regionHash);
            args.Add("fileMd5", md5); //文件md5
            args.Add("abort", "true"); //是否中断调用
            var result = MelvoZa.Common.HttpRequest.ApiRequest.Post(ExtUtils.PrimaryUrl, ControllerName, args);
            if (result.Dict?.TryGetValue("isSecondPass", out var issp) == true)
            {
                isHot = Convert.ToBoolean(issp);
            }
            return isHot;
        }

        #endregion

        public bool IsHot()
        {
            // True only while HotCache holds the string "true" for this upload.
            object oIsHot = HotCache[HotKey];
            return oIsHot != null && oIsHot.ToString() == "true";
        }

        /// <summary>
        /// Returns true when no error is recorded, that is when the entry is missing or empty. It
        /// returns false once a failed middle chunk has stored its flag.
        /// </summary>
        public bool TranError()
        {
            object oErro = ErrorCache[Paramater.RegionHashKey];
            return string.IsNullOrEmpty(oErro as string);
        }

        /// <summary>
        /// 开始传输
        /// </summary>
        /// <returns></returns>
        public async Task StartTransfer()
        {
            string rgKey = Paramater.RegionHashKey;
            // Single-chunk upload: the whole body is written as part 1, its size checked, the
            // upload closed and progress set to 100.
            if (Paramater.Chunk == 0 && Paramater.Chunks == 1)
            {
                long receiveSize = 0;
                using (RequestStream)
                {
                    long requestStreamLength;
                    // Reading Length requires a stream that reports its length.
                    requestStreamLength = RequestStream.Length;
                    receiveSize = requestStreamLength;
                    var _targetStream = await OutputStream();
                    using (var targetStream = _targetStream as FileAgent.AmazonS3StreamMultiThread)
                    {

                        if (Paramater.Length != requestStreamLength)
                        {
                            // For a .xmind.zip uploaded from Safari, the stream takes the received
                            // length as the file size. CheckSize skips the same case.
                            if ((Paramater.FileName ?? "").ToLower().EndsWith(".xmind.zip") && ExtUtils.IsSafari())
                            {
                                targetStream.FileSize = requestStreamLength;
                            }
                        }
                        await targetStream.WriteExt(RequestStream, 0, (int)requestStreamLength, 1, false);
                    }
                }
                // A size mismatch throws "650" here, before Close, so the server is not told the
                // upload finished.
                CheckSize(receiveSize);
                this.Close(true);

                this.UploadProgress = this.UploadProgress.Fetch();
                this.UploadProgress.Percent = 100;
                this.UploadProgress.Status = UploadStatus.End;
                this.UploadProgress.Push();
            }
            else if (this.Paramater.Chunk == 0)//如果是0块，要写进板块，即使板块出错，以免早于其它块写入
            {
                // Chunk 0 is awaited, and the real storage path it records is cached for later
                // chunks.
                await this.PutChunk(this);
                //赋值实际写入的路径
                if (!string.IsNullOrEmpty(this.FileAbsolutePath))
                {
                    this.UploadData.StoragePath = this.FileAbsolutePath;
                    UploadingCache.Add(Paramater.RegionHashKey, UploadData, new CacheDependency.ExpirationCacheDependency(DateTime.Now.AddDays(3)));
                }
            }
            else
            {

                // Chunks after 0 stop at once if any earlier middle chunk has flagged an error.
                bool noError = this.TranError();
                if (!noError)//有出错块
                {
                    LogManager.Info("多线程上传,前面的块有报错", $"fileId={UploadData.FileId},verId={UploadData.FileVerId},当前块：{Paramater.Chunk},filename={Paramater.FileName},regionHash={Paramater.RegionHash}");
                    throw new Exception(4315.ToString());
                }

                // Last chunk: it must wait until all earlier chunks are recorded. Example: with
                // Chunks = 5 it waits until ZCard reaches 4.
                if (Paramater.Chunks - 1 == Paramater.Chunk)//最后一块
                {
                    //等着前面几块写入完成
                    int counter = 0;
                    long receivedChunks = ServerReceivedChunkIndexCache.ZCard(rgKey);
                    // Polls every 600 ms. counter counts consecutive polls with no new chunk, so
                    // 100 such polls (about 60 s) throw, and any progress resets the count.
                    while (noError && receivedChunks < Paramater.Chunks - 1)
                    {
                        Thread.Sleep(300 * 2);
                        noError = this.TranError();
                        if (!noError)//有出错块
                        {
                            LogManager.Info("多线程上传,前面的块有报错", $"fileId={UploadData.FileId},verId={UploadData.FileVerId},当前块：{Paramater.Chunk},filename={Paramater.FileName},regionHash={Paramater.RegionHash}");
                            throw new Exception(4315.ToString());
                        }
                        long nowReceivedChunks = ServerReceivedChunkIndexCache.ZCard(rgKey);
                        if (receivedChunks == nowReceivedChunks)
                        {
                            counter++;
                            if (counter >= 100)
                            {
                                LogManager.Info("多线程上传,最后一块等待前面的块太久", $"fileId={UploadData.FileId},verId={UploadData.FileVerId},当前块：{Paramater.Chunk},filename={Paramater.FileName},regionHash={Paramater.RegionHash}");
                                throw new Exception(4316.ToString());
                            }
                        }
                        else
                        {
                            counter = 0;
                            receivedChunks = nowReceivedChunks;
                        }
                    }

                    // Written only after the wait, then Close(true) finishes the upload and clears
                    // all caches.
                    await this.PutChunk(this);
                    this.Close(true);

                    this.UploadProgress = UploadProgress.Fetch();
                    this.UploadProgress.Percent = 100;
                    this.UploadProgress.Status = UploadStatus.End;
                    this.UploadProgress.Push();

                }
                else
                {
                    int cfgChunkThread = ExtUtils.PrimaryServerConfig.CFGUploadChunkThread;
                    // With a config value of 4, chunks 3, 7, 11… (zero-based, (chunk+1) % 4 == 0)
                    // are written before the request returns.
                    if (cfgChunkThread > 0 && (this.Paramater.Chunk + 1) % cfgChunkThread == 0)//模多
                    {
                        await this.PutChunk(this);
                    }
                    else
                    {
                        // All other middle chunks are written on a task that is not awaited. A
                        // failure there is caught in PutChunk and recorded in ErrorCache, because
                        // PutChunk rethrows only for the first and last chunk.
                        Task childTask = Task.Factory.StartNew(async (_monitor) =>
                        {
                            UploadThreadMonitor monitor = _monitor as UploadThreadMonitor;
                            await this.PutChunk(monitor);
                        }, this);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the body as part chunk+1, marking the last part, then records the chunk index.
        /// After chunk 0 it also keeps the stream's real path.
        /// </summary>
        private async Task PutChunk(UploadThreadMonitor monitor)
        {
            string key = monitor.Paramater.RegionHashKey;
            int chunk = monitor.Paramater.Chunk;

            try
            {
                using (monitor.RequestStream)
                {
                    long length = monitor.RequestStream.Length;
                    var _targetStream = await OutputStream();
                    using (var targetStream = _targetStream as FileAgent.AmazonS3StreamMultiThread)
                    {
                        var isLast = chunk == monitor.Paramater.Chunks - 1;
                        await targetStream.WriteExt(monitor.RequestStream, 0, (int)length, chunk + 1, isLast);

                        this.AddServerReceivedChunkIndex(monitor);
                        if (chunk == 0)
                        {
                            this.FileAbsolutePath = ((EDoc2Stream)targetStream).FileAbsolutePath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;

                // A "650_<size>" message carries a size. CheckSize throws "650" if that size
                // differs from the file size, and that exception leaves the catch block before
                // logging.
                if (msg.StartsWith("650_"))
                {
                    CheckSize(long.Parse(msg.Substring(4)));
                }

                LogManager.Error("UploadThreadMonitor.PutChunk，块写入失败", $"Chunk:{chunk},FileName:{monitor.Paramater.FileName}", ex.ToString());

                //如果是最后一块出错或者是0块出错，直接抛出异常，浏览器强制停止
                if (chunk == 0 || chunk == monitor.Paramater.Chunks - 1)
                {
                    throw new Exception(((int)Error.UploaderFailed).ToString());
                }
                else//其他块出错,记录
                {
                    ErrorCache.Add(key, "false", new CacheDependency.ExpirationCacheDependency(DateTime.Now.AddHours(12)));
                }
            }
        }



        /// <summary>
        /// ZScore checks whether this index is already present, so a retried chunk is counted once
        /// and ZCard counts distinct chunks. If recording fails, the error is only printed and the
        /// chunk is not counted.
        /// </summary>
        private void AddServerReceivedChunkIndex(UploadThreadMonitor monitor)
        {
            try
            {
                string rawKey = monitor.Paramater.RegionHashKey;
                decimal zscore = monitor.Paramater.Chunk;
                var chunkkey = ServerReceivedChunkIndexCache.ZScore(zscore, rawKey);
                if (!chunkkey.HasValue)
                {
                    ServerReceivedChunkIndexCache.ZAdd(zscore, zscore, rawKey);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("AddServerReceivedChunkIndex:" + ex.ToString());
            }
        }

        /// <summary>
        /// Builds "key_chunk", e.g. ("abc", 3) gives "abc_3".
        /// </summary>
        private string GetChunkKey(string regionHaskKey, int chunk)
        {
            return $"{regionHaskKey}_{chunk}";
        }


        /// <summary>
        /// Throws "650" when the received size differs from UploadData.FileSize. The only exception
        /// is a .xmind.zip from Safari, where both conditions must hold to skip the check.
        /// </summary>
        private void CheckSize(long receiveSize)
        {
            if (receiveSize != this.UploadData.FileSize)
            {
                if (!(Paramater.FileName ?? "").ToLower().EndsWith(".xmind.zip") || !ExtUtils.IsSafari())
                {
                    LogManager.Info($"PostedFile Close ERROR_FILE_FILEREALSIZE_ERROR FileId:{this.UploadData.FileId},FileVerId:{this.UploadData.FileVerId}," +
                            $"FileName:{Paramater.FileName},FileMd5:{Paramater.FileMd5},IsUpdate:{UploadData.IsUpdate}," +
                            $"FolderId:{this.UploadData.ParentFolderId},Length:{Paramater.Length}" + $",realFileInfo.FileSize:{receiveSize}");
                    throw new Exception(650.ToString());
                }
            }
        }
    }
}
