// Stand-in for the data types of the maker's libraries (documents, storage, regions, download checks), which
// can't be had: the fields the service reads and writes.
using System;
using System.Collections.Generic;

namespace MelvoZa.Document
{
    public class IEDoc2FileVer
    {
        public int File_Id { get; set; }
        public int File_VerId { get; set; }
        public long File_Size { get; set; }
        public string File_VerName { get; set; }
        public string File_VerExtName { get; set; }
        public string FilePhyStorageName { get; set; }
        public int File_VerNum { get; set; }
        public int File_SubVerNum { get; set; }
    }

    public class IEDoc2File
    {
        public int FileId { get; set; }
        public string FileName { get; set; }
        public int FileCurVerId { get; set; }
    }

    public enum DocumentReturnValue
    {
        OK = 0,
        FileStorageFull = 3201,
        CreateFileError = 3202,
        FileMd5NotEquals = 3203
    }
}

namespace MelvoZa.FDFS
{
    public enum FileStorageType
    {
        FastDFS = 0,
        File = 1,
        SIGNLE = 2,
        Diff = 3
    }

    public enum StoragePlatform
    {
        FS = 0,
        LOCAL = 1,
        NAS = 2,
        NAS_IMAGE = 3,
        LOCAL_IMAGE = 4
    }

    public class EDoc2FileStorageInfo
    {
        public int FileVerId { get; set; }
        public int FileEntityId { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string FileMd5 { get; set; }
        public string StoragePath { get; set; }
        public StoragePlatform StoragePlatform { get; set; }
        public FileStorageType FileStorageType { get; set; }
        public int StorageId { get; set; }
        public int RegionId { get; set; }
    }
}

namespace MelvoZa.Region
{
    public enum RegionTypes
    {
        Primary = 0,
        Secondary = 1,
        Normal = 2
    }

    /// <summary>
    /// What an upload's regionHash carries: base64 of this JSON, after "key|".
    /// </summary>
    [Serializable]
    public class RegionHashInfo
    {
        public int FileId { get; set; }
        public int FileVerId { get; set; }
        public int FileEntityId { get; set; }
        public int ParentFolderId { get; set; }
        public long FileSize { get; set; }
        public bool IsUpdate { get; set; }
        public string StoragePath { get; set; }
        public FDFS.StoragePlatform StoragePlatform { get; set; }
        public int StorageId { get; set; }
        public int RegionId { get; set; }
        public string RegionUrl { get; set; }
    }
}

namespace MelvoZa.RuleStorageService
{
    public class RuleStorageResult
    {
        public int RegionId { get; set; }
        public string RegionUrl { get; set; }
        public Region.RegionTypes RegionType { get; set; }
        public FDFS.StoragePlatform StoragePlatform { get; set; }
        public int StorageId { get; set; }
    }
}

namespace MelvoZa.Downloader.Model
{
    public class DownloadDocInfo
    {
        public int FileId { get; set; }
        public int FileVerId { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public FDFS.StoragePlatform StoragePlatform { get; set; }
        public int StorageId { get; set; }
        public bool isNeedEncryped { get; set; }
    }

    public class DownLoadCheckResult
    {
        public bool RequiredPermission { get; set; }
        public int RegionId { get; set; }
        public string RegionUrl { get; set; }
        public Region.RegionTypes RegionType { get; set; }
        public List<DownloadDocInfo> DownloadDocInfos { get; set; }
    }

    public class DiffDownLoadCheckResult : DownLoadCheckResult
    {
        public int SourceFileVerId { get; set; }
    }
}

namespace MelvoZa.Downloader
{
    public enum EDoc2ErrorCode
    {
        Success = 0,
        参数不正确 = 1001,
        文件验证下载凭据不存在或已经过期 = 1002,
        下载源文件失败 = 1003,
        下载目标文件失败 = 1004,
        差异文件生成失败 = 1005
    }
}
