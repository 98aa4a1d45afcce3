/*
 * Rebuilds a new file version on the server from a binary diff that a client uploads. The
 * constructor reads the form fields the middleware has collected, decodes the region hash into
 * UploadData, checks the storage path, the declared size and the source version id, and loads the
 * source version; any failed check throws. ExecDiffUpdate then checks the chunk MD5 and saves the
 * diff and a downloaded copy of the source version under wwwroot/external/DiffUpdate. It runs
 * xdelta3 to decode the pair into a merged file and compares that file's MD5 with FileMd5. The
 * result then either stays at its local storage path or is written to storage through the file
 * agent, and DeleteTempFiles removes the two working files afterwards.
 */
using MelvoZa.Common;
using MelvoZa.Document;
using MelvoZa.FDFS;
using MelvoZa.FileAgent;
using MelvoZa.Package.Cache;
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
    /// 差异文件更新
    /// 用于处理客户端上传的差异文件的合并
    /// </summary>
    [Serializable]
    public class DiffUpdateHandler : PostedFileBase
    {
        /// <summary>
        /// Cached parse of the sourceFileVerId form field; 0 means it is not parsed yet or could
        /// not be parsed.
        /// </summary>
        private int _sourceFileVerId;
        UploadProgress _uploadProgress;
        /// <summary>
        /// Starts empty, so DeleteTempFiles does nothing until ExecDiffUpdate has named its working
        /// files.
        /// </summary>
        string[] _tempFiles = new string[0];
        internal string RegionHash { get; set; }
        public int SourceFileVerId
        {
            get
            {
                // Parses lazily and retries on every read while the value is still 0. TryParse
                // writes 0 on failure, so a non-numeric field reads as 0, which the constructor
                // rejects.
                if (_sourceFileVerId==0 && _formAccumulator.GetResults().ContainsKey("sourceFileVerId"))
                {
                    int.TryParse(_formAccumulator.GetResults()["sourceFileVerId"].ToString(), out _sourceFileVerId);
                }
                return _sourceFileVerId;
            }
        }
        IEDoc2FileVer SourceFileVer { get; set; }
        //差异文件不需要检测文件大小
        internal override void CheckFileSize()
        {
            // The upload is a diff, so its length says nothing about the size of the rebuilt file.
            return;
        }
        /// <summary>
        /// formAccumulator must already hold the form fields that came before the file section,
        /// because SourceFileVerId and the base-class properties read them here. The progress
        /// record is marked Uploading and pushed before any validation, so a later failure is
        /// recorded on an entry that already exists.
        /// </summary>
        internal DiffUpdateHandler(ref KeyValueAccumulator formAccumulator, UploadProgress uploadProgress)
        {
            _formAccumulator = formAccumulator;
            _uploadProgress = uploadProgress;
            _uploadProgress.FileName = this.FileName;
            _uploadProgress.Status = UploadStatus.Uploading;
            _uploadProgress.Push();

            if (string.IsNullOrEmpty(this.FileMd5))
            {
                throw new Exception("差异更新,FileMd5参数为空");
            }
            if (string.IsNullOrEmpty(this.Hash))
            {
                LogManager.Info("差异更新,regionHash参数为空");
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            // Hash is expected as key|payload: the first part becomes RegionHashKey and the second
            // is the Base64 JSON of a RegionHashInfo.
            var splits = this.Hash.Split('|');
            this.RegionHashKey = splits[0];
            this.RegionHash = splits[1];
            try
            {
                var uploadDataJson = Cryptography.DecodingFromBase64(this.RegionHash);
                this.UploadData = JsonConvert.DeserializeObject<RegionHashInfo>(uploadDataJson);  
            }
            catch (Exception e)
            {
                LogManager.Info("PostedFile-->Cryptography.ThreeDesDecryptHEX(" + this.RegionHash + ")");
                throw e;
            }
            if (UploadData == null)
            {
                LogManager.Error("DiffUpdateHandler", "UploadData is null");
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            // Rejects a decoded storage path that IsInStorageRoot does not accept, using the same
            // invalid-region-hash code as a missing hash.
            if (!IsInStorageRoot(UploadData.StoragePath))
            {
                throw new Exception(((int)EDoc2ExternalAccessCode.ParamRegionHashInvalid).ToString());
            }
            //先检查传入的大小和第二步的大小是否一致
            if (this.UploadData.FileSize !=this.Length)
            {
                LogManager.Info($"DiffUpdateHandler，check传入的大小和第二步的大小不一致,UploadData.FileSize:{UploadData.FileSize},Length:{Length},VerID:{UploadData.FileVerId}");
                throw new Exception(((int)EDoc2ExternalAccessCode.FileSizeErrorOfCheckStep).ToString());
            }
            if (this.SourceFileVerId==0)
            {
                LogManager.Info($"差异更新，sourceFileVerId参数未传", $"目标verId={this.UploadData.FileVerId}");
                throw new Exception(((int)EDoc2ExternalAccessCode.FileVerNotExists).ToString());
            }
            // A nonzero result from the API is rethrown as its numeric text, so the middleware can
            // turn it back into an error code.
            var nResult = ExtUtils.Instance.EDoc2Api.GetFileVerById(SourceFileVerId, out IEDoc2FileVer sourceVer);
            if (nResult!=0)
            {
                LogManager.Info($"差异更新,获取源文件版本出错，nResult={nResult},sourceFileVerId={SourceFileVerId}");
                throw new Exception(nResult.ToString());
            }
            if (sourceVer==null)
            {
                LogManager.Info($"差异更新,取到的源文件版本为null,sourceFileVerId={SourceFileVerId}");
                throw new Exception(((int)EDoc2ExternalAccessCode.FileVerNotExists).ToString());
            }
            this.SourceFileVer = sourceVer;
        }

        private static bool IsSafeCommandArgument(string value)
        {
            // Returns true for null and for any string without a double quote, backtick, dollar
            // sign or backslash. Each path that goes into the quoted xdelta3 command line must
            // pass this check.
            return value == null || value.IndexOfAny(new[] { '"', '`', '$', '\\' }) < 0;
        }

        /// <summary>
        /// The diff and the source's copy are only needed for the merge.
        /// </summary>
        internal void DeleteTempFiles()
        {
            // Removes the diff and the downloaded source copy; any file that is already gone is
            // skipped.
            foreach (var tempFile in _tempFiles)
            {
                if (File.Exists(tempFile)) File.Delete(tempFile);
            }
        }

        internal async Task ExecDiffUpdate(Stream inputStream)
        {
            var chunkMd5 = this.ChunkMd5;
            // The stream is rewound before hashing and again after hashing, so the copy to disk
            // starts at byte 0. The caller therefore has to pass a seekable stream.
            inputStream.Position = 0;
            if (!string.IsNullOrEmpty(chunkMd5))
            {
                var chunkInputStreamMd5 = CrypFile.GetFileMD5(inputStream);
                if (!chunkMd5.ToLower().Equals(chunkInputStreamMd5.ToLower()))
                {
                    LogManager.Info($"差异文件的md5验证不一致,paramChunkMd5={chunkMd5},serverChumkMd5={chunkInputStreamMd5},verId:{UploadData.FileVerId},BlockSize={BlockSize},ReceivedChunkLength={inputStream.Length}");
                    throw new Exception(((int)EDoc2ExternalAccessCode.Hash404_1333).ToString());
                }
            }
            inputStream.Position = 0;

            var fileAgent = ExtUtils.CreateFileAgent();
            char chPathChar = System.IO.Path.DirectorySeparatorChar;
            // Names are built from the upload id and the version ids. For example, UploadId abc,
            // source 12 and target 15 give abc_s12_t15 for the diff, abc_s12 for the source copy
            // and abc_s12_t15_m for the merge output.
            var downloadFolder = $"{AppDomain.CurrentDomain.BaseDirectory}wwwroot{chPathChar}external{chPathChar}DiffUpdate{chPathChar}";
            var targetFile = $"{downloadFolder}{_uploadProgress.UploadId}_s{SourceFileVerId}_t{this.UploadData.FileVerId}";
            var sourceTempfile = $"{downloadFolder}{_uploadProgress.UploadId}_s{SourceFileVerId}";
            // The names are recorded before any file is written, so cleanup in the middleware's
            // finally block also covers failures partway through.
            _tempFiles = new[] { targetFile, sourceTempfile };
            if (File.Exists(targetFile)) File.Delete(targetFile);

            using (var stream = fileAgent.OpenWriteLocalFile(targetFile))
            {
                inputStream.CopyTo(stream);
            }

            //获取文件存储信息
            int nResult;
            // Looks up where the source version is stored in the current region; its StorageId and
            // StoragePlatform tell the file agent where to download from.
            nResult = ExtUtils.Instance.EDoc2Api.GetFileStorageInfo(string.Empty, SourceFileVerId, ExtUtils.CurrentRegion.RegionId,out EDoc2FileStorageInfo fileStorageInfo);
            if (nResult !=(int)DocumentReturnValue.OK)
            {
                throw new Exception(nResult.ToString());
            }
            // Region 1 is treated as Primary and every other region id as Secondary.
            RuleStorageResult fileStorageRuleResult = new RuleStorageResult
            {
                RegionId = this.UploadData.RegionId,
                RegionType = this.UploadData.RegionId == 1 ? RegionTypes.Primary : RegionTypes.Secondary,
                RegionUrl = this.UploadData.RegionUrl,
                StorageId = fileStorageInfo.StorageId,
                StoragePlatform = fileStorageInfo.StoragePlatform
            };

            if (File.Exists(sourceTempfile)) File.Delete(sourceTempfile);

            var input = new FAInput(fileStorageInfo, SourceFileVer, fileStorageRuleResult);
            using (var writeStorageFileStream = fileAgent.OpenWriteLocalFile(sourceTempfile))
            {
                var ret = await fileAgent.DownloadFileAsync(this.UploadToken, ExtUtils.CurrentRegion.RegionId, input, writeStorageFileStream);
                if (ret.IsSuccess)
                {
                    // A successful download whose length differs from the recorded FileSize is
                    // still rejected, so xdelta3 never runs against a truncated source.
                    if (writeStorageFileStream.Length != fileStorageInfo.FileSize)
                    {
                        LogManager.Error($"ExecDiffUpdate --> 差异更新，下载的源文件实体大小和源文件的业务大小不一致,sFileVerId:{SourceFileVerId},tFileVerId={UploadData.FileVerId}", $"fileStorageSize:{fileStorageInfo.FileSize},sourceStreamSize:{writeStorageFileStream.Length}");
                        throw new Exception(((int)EDoc2ExternalAccessCode.GetFileStorageSizeError).ToString());
                    }
                }
                else
                {
                    LogManager.Error("ExecDiffUpdate", "差异更新，下载源文件失败", $"sFileVerId:{SourceFileVerId},tFileVerId={UploadData.FileVerId}");
                    throw new Exception(((int)EDoc2ExternalAccessCode.GetFileStorageSizeError).ToString());
                }
            }
            var mergeFile = string.Empty;
            // For LOCAL storage, xdelta3 writes straight to the final storage path, so no upload
            // step is needed later.
            if (this.UploadData.StoragePlatform == StoragePlatform.LOCAL)
            {
                mergeFile = this.UploadData.StoragePath;
                DirectoryInfo mergeFileDir = new DirectoryInfo(mergeFile);
                // A path beginning with /edoc2Docs is kept as given; any other path is replaced by
                // its absolute form.
                if (!mergeFileDir.FullName.StartsWith("/edoc2Docs"))
                {
                    mergeFile = mergeFileDir.FullName;
                }
            }
            else
            {
                mergeFile = $"{downloadFolder}{_uploadProgress.UploadId}_s{SourceFileVerId}_t{this.UploadData.FileVerId}_m";
                if (File.Exists(mergeFile)) File.Delete(mergeFile);
            }
            // xdelta3 needs the output directory to exist, which is not guaranteed for a new local
            // storage path.
            string mergeFileDirectory = Path.GetDirectoryName(mergeFile);
            if (!Directory.Exists(mergeFileDirectory))
            {
                Directory.CreateDirectory(mergeFileDirectory);
            }
            if (!IsSafeCommandArgument(sourceTempfile) || !IsSafeCommandArgument(targetFile) || !IsSafeCommandArgument(mergeFile))
            {
                throw new Exception(719.ToString());
            }
            // Decodes the diff (targetFile) against the source (-s sourceTempfile) into mergeFile;
            // -d selects decode mode.
            string cmdStr = $" -d -s \"{sourceTempfile}\" \"{targetFile}\" \"{mergeFile}\"";
            ExtUtils.ExecCmdForLinux("xdelta3", cmdStr);
            //xdelta3合并后不存在文件：失败
            if (!File.Exists(mergeFile))
            {
                throw new Exception(719.ToString());
            }
            //对+ 合并后的源文件 和 接收到的tfile文件md5验证失败：失败
            if (CrypFile.GetFileMD5(mergeFile).ToLower()!=this.FileMd5.ToLower())
            {
                File.Delete(mergeFile);
                throw new Exception(((int)DocumentReturnValue.FileMd5NotEquals).ToString());
            }
            //存储方式为本地存储，已通过文件路径在本地创建文件，不需要下面的uploadfile和createfile了
            if (this.UploadData.StoragePlatform == StoragePlatform.LOCAL)
            {
                // Local storage is finished at this point because the merged file already sits at
                // StoragePath.
                this.Close();
                return;
            }
            //根据存储规则设置 计算存储目标
            RuleStorageResult targetFileStorageRuleResult = new RuleStorageResult
            {
                RegionId = this.UploadData.RegionId,
                RegionType = this.UploadData.RegionId == 1 ? RegionTypes.Primary : RegionTypes.Secondary,
                RegionUrl = this.UploadData.RegionUrl,
                StorageId = this.UploadData.StorageId,
                StoragePlatform = this.UploadData.StoragePlatform
            };
            // Describes the merged file as the new target version, with the size, MD5, entity and
            // storage ids taken from the region hash and the type set to Diff.
            EDoc2FileStorageInfo fileStorageTargetInfo = new EDoc2FileStorageInfo();
            fileStorageTargetInfo.StoragePath = UploadData.StoragePath;
            fileStorageTargetInfo.FileEntityId = UploadData.FileEntityId;
            fileStorageTargetInfo.FileMd5 = FileMd5;
            fileStorageTargetInfo.FileName = FileName;
            fileStorageTargetInfo.FileSize = UploadData.FileSize;
            fileStorageTargetInfo.StoragePlatform = UploadData.StoragePlatform;
            fileStorageTargetInfo.FileStorageType = FileStorageType.Diff;
            fileStorageTargetInfo.FileVerId = UploadData.FileVerId;
            fileStorageTargetInfo.StorageId = UploadData.StorageId;
            fileStorageTargetInfo.RegionId = targetFileStorageRuleResult.RegionId;

            var exName = Path.GetExtension(FileName);
            // Holds the minimum version data the file agent needs for the write;
            // FilePhyStorageName stays empty.
            IEDoc2FileVer _verInfo = new IEDoc2FileVer
            {
                File_Id = UploadData.FileId,
                File_Size = UploadData.FileSize,
                File_VerId = UploadData.FileVerId,
                FilePhyStorageName = "",
                File_VerName = FileName,
                File_VerExtName = exName
            };
            //write合并后的ds文件
            var fileStorageTargetInput = new FAWriteFileInput(fileStorageTargetInfo, _verInfo, targetFileStorageRuleResult)
            {
                FileId = UploadData.FileId
            };

            // The file is opened with FileShare.ReadWrite, and the merged temp file is deleted
            // only after a successful write.
            using (var targetOutPutStream = new FileStream(mergeFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var ret2 =await fileAgent.WriteFileAsync(this.UploadToken, ExtUtils.CurrentRegion.RegionId, fileStorageTargetInput, targetOutPutStream);
                if (!ret2.IsSuccess)
                {
                    LogManager.Error("增量更新，合并后的文件上传至存储失败", $"fileId:{UploadData.FileId},sVerId:{SourceFileVerId},tVerId:{UploadData.FileVerId},t_StorageId:{UploadData.StorageId},t_StoragePath:{UploadData.StoragePath}");
                    throw new Exception(719.ToString());
                }
            }
            File.Delete(mergeFile);
            
            // Called on both successful paths, after the merged file is in place.
            this.Close();
        }
    }
}
