/*
 * Accepts one uploaded file, or one chunk of a file, and opens the storage stream it is written
 * to. The constructor reads the form fields and splits the region hash into a cache key and an
 * encoded payload. It then either reuses cached upload data (a resume) or decodes the payload and
 * caches it for three days, and validates storage path, size and chunk number, throwing a numeric
 * code on failure. OutputStream opens the write stream through the file agent once; on resume it
 * checks that stored bytes line up with the incoming chunk and seeks past them. SetUploadingCache
 * records the written length for CheckFileSize, and RemoveCache drops the cache entry.
 */
using MelvoZa.Common;
using MelvoZa.Document;
using MelvoZa.FDFS;
using MelvoZa.FileAgent;
using MelvoZa.Package.Cache;
using MelvoZa.Package.Cache.CacheDependency;
using MelvoZa.Package.Log;
using MelvoZa.Region;
using MelvoZa.RuleStorageService;
using MelvoZa.Server.Core;
using MelvoZa.Transport.ExternalAccess;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MelvoZa.Transport.UploadMiddleware
{
    /// <summary>
    /// Represents a file sent with the request or a dedicated request.
    /// </summary>
    [Serializable]
    public class PostedFile : PostedFileBase
    {
        /// <summary>
        /// Progress record pushed here; CreateOutputStream replaces it with a freshly fetched copy
        /// before pushing again.
        /// </summary>
        private UploadProgress _uploadProgress = null;
        
        /// <summary>
        /// Created on the first OutputStream call and returned unchanged by later calls.
        /// </summary>
        private Stream _stream = null;

        /// <summary>
        /// Each instance builds its own manager for the cache named "uploadingCache". Entries keyed
        /// by RegionHashKey carry RegionHashInfo between requests of one upload, which is how a
        /// later request is recognised as a resume.
        /// </summary>
        internal EDoc2CacheManager UploadingCache = new EDoc2CacheManager(new CacheConfig() { CacheName = "uploadingCache", Appendonly = true, EnableCSC = true });

        /// <summary>
        /// Set only by SetUploadingCache and 0 until then, so CheckFileSize run earlier fails
        /// unless the expected size is 0.
        /// </summary>
        internal long TargetStreamLength = 0;

        /// <summary>
        /// Set on resume to stored bytes minus the bytes the chunks before this one should occupy;
        /// 0 means the store and the chunk number agree.
        /// </summary>
        internal int Offset { get; set; }
        /// <summary>
        /// True when the cache already held data for RegionHashKey at construction.
        /// </summary>
        internal bool IsResume { get; set; }

        /// <summary>
        /// 文件是否重新上传
        /// </summary>
        internal bool IsSecondPass { get; set; }

        /// <summary>
        /// 校验的Hash
        /// </summary>
        internal string RegionHash { get; set; }

        /// <summary>
        /// 分片大小
        /// </summary>
        public long ChunkSize
        {
            get
            {
                // Without a "chunks" field the whole upload is one chunk, so its size is the file
                // Length. With "chunks" but no "chunkSize" the size is 0. long.Parse throws on
                // non-numeric text.
                if (!_formAccumulator.GetResults().ContainsKey("chunks")) return Length;
                if (_formAccumulator.GetResults().ContainsKey("chunkSize"))
                {
                    return long.Parse((string)_formAccumulator.GetResults()["chunkSize"]);
                }
                else
                    return 0;
            }
        }
        /// <summary>
        /// 当前的分块ID
        /// </summary>
        public int Chunk
        {
            get
            {
                // A non-chunked upload is always chunk 0.
                if (!_formAccumulator.GetResults().ContainsKey("chunks")) return 0;
                if (_formAccumulator.GetResults().ContainsKey("chunk"))
                {
                    return int.Parse((string)_formAccumulator.GetResults()["chunk"]);
                }
                else
                    return 0;
            }
        }

        internal async Task<Stream> OutputStream()
        {
            if (_stream == null)
                _stream = await CreateOutputStream();
            return _stream;
        }

        internal PostedFile(ref KeyValueAccumulator formAccumulator, UploadProgress uploadProgress)
        {
            _formAccumulator = formAccumulator;
            _uploadProgress = uploadProgress;
            // Progress is published as Uploading before any validation, so it is already pushed
            // even when the checks below throw.
            _uploadProgress.FileName = FileName;
            _uploadProgress.Status = UploadStatus.Uploading;
            _uploadProgress.Push();
            string regionHash = Hash;
            if (string.IsNullOrEmpty(regionHash))
            {
                LogManager.Info($"regionHash参数为空");
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            // Text before the first '|' becomes the cache key and text after it the encoded
            // payload. Any parts after a second '|' are ignored, and a hash with no '|' makes
            // regionHashs[1] throw.
            string[] regionHashs = regionHash.Split("|");
            RegionHashKey = regionHashs[0];
            RegionHash = regionHashs[1];
            object o = UploadingCache[RegionHashKey];
            IsResume = (o != null);

            if (IsResume)
            {
                if (o == null) throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
                UploadData = o as RegionHashInfo;
            }
            else
            {
                try
                {
                    // The payload is Base64 text holding RegionHashInfo as JSON. The decoded data
                    // is cached for three days so later chunks of the same upload take the resume
                    // path.
                    var strJson = Cryptography.DecodingFromBase64(RegionHash);
                    UploadData = JsonConvert.DeserializeObject<RegionHashInfo>(strJson);
                    UploadingCache.Add(RegionHashKey, UploadData, new ExpirationCacheDependency(DateTime.Now.AddDays(3)));
                }
                catch (Exception e)
                {
                    LogManager.Info("PostedFile-->Cryptography.ThreeDesDecryptHEX(" + RegionHash + ")");
                    // Only logs the hash and rethrows; nothing is cached when decoding or parsing
                    // fails.
                    throw e;
                }
            }

            if (UploadData == null) {
                LogManager.Info($"UploadData is null");
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            // A StoragePath outside the storage root is rejected with the same code as an invalid
            // hash.
            if (!IsInStorageRoot(UploadData.StoragePath)) {
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            // The size declared in the hash must equal the Length of this request.
            if (UploadData.FileSize != this.Length)
            {
                LogManager.Info($"上传时，check传入的大小和第二步的大小不一致,UploadData.FileSize:{UploadData.FileSize},Length:{Length},VerID:{UploadData.FileVerId}");
                throw new Exception(((int)EDoc2ExternalAccessCode.FileSizeErrorOfCheckStep).ToString());
            }
            // A chunk after the first with no cache entry means earlier chunks were never
            // registered, so it is refused.
            if (Chunk > 0 && !IsResume) {
                LogManager.Info($"PostFile --> Chunk>0 not resume fileId={UploadData.FileId},verId={UploadData.FileVerId},ChunkSize:{ChunkSize},第{Chunk}块,storagePath:{UploadData.StoragePath},storagePlatform:{UploadData.StoragePlatform},fileName:{FileName}");
                throw new Exception(4310.ToString());
            }
           
        }

        private async Task<Stream> CreateOutputStream()
        {
            var fileAgent = ExtUtils.CreateFileAgent();
            RealFileInfo realFileInfo = null;

            //原始文件的存储区域
            var ruleStorageResult = new RuleStorageResult()
            {
                RegionId = UploadData.RegionId,
                RegionType = (UploadData.RegionId == 1 ? RegionTypes.Primary : RegionTypes.Secondary),
                RegionUrl = UploadData.RegionUrl,
                StorageId = UploadData.StorageId,
                StoragePlatform = UploadData.StoragePlatform,
            };
            //物理存储信息
            var fileStroageInfo = new EDoc2FileStorageInfo()
            {
                StoragePath = UploadData.StoragePath,
                FileEntityId = UploadData.FileEntityId,
                FileMd5 = FileMd5,
                FileName = FileName,
                FileSize = UploadData.FileSize,
                StoragePlatform = UploadData.StoragePlatform,
                FileStorageType = FileStorageType.File,
                FileVerId = UploadData.FileVerId,
                StorageId = UploadData.StorageId,
                RegionId = ruleStorageResult.RegionId
            };
            // GetExtension keeps the leading dot, e.g. "a.docx" gives ".docx"; a name without an
            // extension gives an empty string.
            string extName = Path.GetExtension(FileName);
            var document = new IEDoc2FileVer()
            {
                File_Id = UploadData.FileId,
                File_Size = UploadData.FileSize,
                File_VerId = UploadData.FileVerId,
                FilePhyStorageName = "",
                File_VerName = FileName,
                File_VerExtName = extName
            };
            var fileAgentInput = new FAWriteFileInput(fileStroageInfo, document, ruleStorageResult)
            {
                FileId = UploadData.FileId
            };
            //续传判断
            if (IsResume) {
                int fileId = UploadData.FileId;
                // In the primary region a resume also requires the file record to still exist.
                if (ExtUtils.CurrentRegion.RegionType == RegionTypes.Primary && GetFileById(fileId) == null) {
                    throw new Exception(601.ToString());
                }
                FAInput faInput = new FAInput(fileStroageInfo, document, ruleStorageResult);
                FileAgentResult fileAgentResult = await fileAgent.GetRealFileInfoAsync(faInput);
                //小于文件大小，继续续传
                realFileInfo = fileAgentResult.RealFileInfo;
                if (realFileInfo != null) {
                    // Example: with ChunkSize 1048576 and Chunk 3, a stored size of 3145728 gives
                    // Offset 0 and the upload continues. A stored size of 2097152 gives -1048576
                    // and goes to the check below.
                    Offset = (int)(realFileInfo.FileSize - (ChunkSize * Chunk));

                    if (Offset != 0)
                    {
                        // The condition amounts to FS, or any platform with ChunkSize of at least
                        // 5242880. Other platforms with smaller chunks accept the mismatch and
                        // continue from the stored size.
                        if (fileStroageInfo.StoragePlatform == StoragePlatform.FS ||
                            (fileStroageInfo.StoragePlatform != StoragePlatform.FS && ChunkSize >= 5242880L))
                        {
                            double realchunk = (double)realFileInfo.FileSize / ChunkSize;
                            LogManager.Info($"PostFile.CreateOutputStream --> 文件已存入的总块数和传入的块数不匹配,fileId={fileId},verId={UploadData.FileVerId},realSize={realFileInfo.FileSize},realChunk={realchunk},ChunkSize:{ChunkSize},第{Chunk}块,storagePath:{fileStroageInfo.StoragePath},storagePlatform:{fileStroageInfo.StoragePlatform},fileName:{FileName}");
                            throw new Exception(4309.ToString());
                        }
                    }
                }
            }
            // The progress entry is refetched, tagged "false" and pushed before the write stream
            // is opened.
            _uploadProgress = _uploadProgress.Fetch();
            _uploadProgress.Tag = "false";
            _uploadProgress.Push();

            Stream stream = await fileAgent.OpenWriteAsync(fileAgentInput);
            // On resume, writing continues from the stored size rather than from Chunk *
            // ChunkSize.
            if (IsResume && realFileInfo != null)
                stream.Seek(realFileInfo.FileSize, SeekOrigin.Begin);
            return stream;
        }

        /// <summary>
        /// 移除缓存
        /// </summary>
        internal void RemoveCache()
        {
            try
            {
                // Failures are only logged, so cache cleanup never throws to the caller.
                this.UploadingCache.Remove(this.RegionHashKey);
            }
            catch (Exception e) {
                LogManager.Error(e.Message, e.StackTrace);
            }
        }

        internal override void CheckFileSize()
        {
            // Second-pass uploads skip the size comparison entirely.
            if (IsSecondPass) {
                return;
            }
            if (TargetStreamLength != UploadData.FileSize)
            {
                LogManager.Info($"PostedFile Close ERROR_FILE_FILEREALSIZE_ERROR FileId:{UploadData.FileId},FileVerId:{UploadData.FileVerId}," +
                      $"FileName:{FileName},FileMd5:{FileMd5},IsUpdate:{UploadData.IsUpdate}," +
                      $"FolderId:{UploadData.ParentFolderId},Length:{Length}" +
                      $",realFileInfo.FileSize:{TargetStreamLength}");
                throw new Exception(650.ToString());
            }
        }

        internal void SetUploadingCache(Stream targetStream)
        {
            // The length of the target stream is the value CheckFileSize later compares with
            // UploadData.FileSize.
            TargetStreamLength = targetStream.Length;

            //存储方案是本地物理路径或者NFS时，进行绝对路径更新
            if (UploadData.StoragePlatform == StoragePlatform.LOCAL
                || UploadData.StoragePlatform == StoragePlatform.NAS
                || UploadData.StoragePlatform == StoragePlatform.NAS_IMAGE
                || UploadData.StoragePlatform == StoragePlatform.LOCAL_IMAGE)
            {
                // For these four platforms, the stream's absolute path replaces StoragePath when
                // it is known. The entry is then stored again with a fresh three-day expiry, so
                // later requests of the upload read the updated path.
                string fileAbsolutePath = (targetStream as EDoc2Stream).FileAbsolutePath;
                if (!string.IsNullOrEmpty(fileAbsolutePath))
                {
                    UploadData.StoragePath = fileAbsolutePath;
                    UploadingCache.Add(RegionHashKey, UploadData, new ExpirationCacheDependency(DateTime.Now.AddDays(3)));
                }
            }
        }

    }

}
