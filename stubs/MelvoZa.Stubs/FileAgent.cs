// Stand-in for the maker's storage client (MelvoZa.FileAgent), which can't be had. Storage is this machine's
// disk: a version lives at its StoragePath; an input that holds only a version id finds the path through the
// main server's storage info.
using System;
using System.IO;
using System.Threading.Tasks;
using MelvoZa.Document;
using MelvoZa.FDFS;
using MelvoZa.RuleStorageService;
using MelvoZa.Server.Core;

namespace MelvoZa.FileAgent
{
    public class FAInput
    {
        public FAInput(int fileVerId, FileStorageType fileStorageType, RuleStorageResult ruleStorageResult, string storagePath)
        {
            FileVerId = fileVerId;
            StorageInfo = new EDoc2FileStorageInfo { FileVerId = fileVerId, FileStorageType = fileStorageType, StoragePath = storagePath };
        }

        public FAInput(EDoc2FileStorageInfo storageInfo, IEDoc2FileVer fileVer, RuleStorageResult ruleStorageResult)
        {
            FileVerId = storageInfo.FileVerId;
            StorageInfo = storageInfo;
        }

        public int FileVerId { get; }
        public EDoc2FileStorageInfo StorageInfo { get; }
    }

    public class FAWriteFileInput : FAInput
    {
        public FAWriteFileInput(EDoc2FileStorageInfo storageInfo, IEDoc2FileVer fileVer, RuleStorageResult ruleStorageResult)
            : base(storageInfo, fileVer, ruleStorageResult) { }

        public int FileId { get; set; }
    }

    public class RealFileInfo
    {
        public long FileSize { get; set; }
    }

    public class FileAgentResult
    {
        public bool IsSuccess { get; set; }
        public RealFileInfo RealFileInfo { get; set; }
    }

    /// <summary>
    /// A file stream that tells where it writes.
    /// </summary>
    public class EDoc2Stream : FileStream
    {
        public EDoc2Stream(string path, FileMode mode) : base(LocalFileAgent.CreateFolder(path), mode, FileAccess.ReadWrite, FileShare.ReadWrite)
        {
            FileAbsolutePath = Path.GetFullPath(path);
        }

        public string FileAbsolutePath { get; }
    }

    /// <summary>
    /// Writes the parts of a multi-thread upload: part n at (n - 1) times its length, the last part after all
    /// the others; after the last part a stored size other than FileSize throws "650_{stored size}".
    /// </summary>
    public class AmazonS3StreamMultiThread : EDoc2Stream
    {
        public AmazonS3StreamMultiThread(string path, long fileSize) : base(path, FileMode.OpenOrCreate)
        {
            FileSize = fileSize;
        }

        public long FileSize { get; set; }

        public async Task WriteExt(Stream input, int offset, int count, int partNumber, bool isLast)
        {
            byte[] buffer = new byte[count];
            input.Position = offset;
            int read = 0, n;
            while (read < count && (n = await input.ReadAsync(buffer, read, count - read)) > 0) read += n;
            Position = isLast ? Length : (long)(partNumber - 1) * count;
            await WriteAsync(buffer, 0, read);
            await FlushAsync();
            if (isLast && Length != FileSize)
            {
                throw new Exception("650_" + Length);
            }
        }
    }

    public interface IFileAgent
    {
        Stream OpenWriteLocalFile(string path);
        Task<EDoc2Stream> OpenWriteAsync(FAWriteFileInput input);
        Task<AmazonS3StreamMultiThread> OpenMultiThreadWriteAsync(FAInput input);
        Task<FileAgentResult> GetRealFileInfoAsync(FAInput input);
        Task<FileAgentResult> DownloadFileAsync(string token, int regionId, FAInput input, Stream output);
        Task<FileAgentResult> WriteFileAsync(string token, int regionId, FAWriteFileInput input, Stream source);
    }

    public class LocalFileAgent : IFileAgent
    {
        internal static string CreateFolder(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return path;
        }

        private static string GetPath(string token, int regionId, FAInput input)
        {
            if (!string.IsNullOrEmpty(input.StorageInfo?.StoragePath)) return input.StorageInfo.StoragePath;
            int result = ExtUtils.Instance.EDoc2Api.GetFileStorageInfo(token, input.FileVerId, regionId, out EDoc2FileStorageInfo storage);
            return result == 0 ? storage?.StoragePath : null;
        }

        public Stream OpenWriteLocalFile(string path)
        {
            return new FileStream(CreateFolder(path), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        public Task<EDoc2Stream> OpenWriteAsync(FAWriteFileInput input)
        {
            return Task.FromResult(new EDoc2Stream(input.StorageInfo.StoragePath, FileMode.OpenOrCreate));
        }

        public Task<AmazonS3StreamMultiThread> OpenMultiThreadWriteAsync(FAInput input)
        {
            return Task.FromResult(new AmazonS3StreamMultiThread(input.StorageInfo.StoragePath, input.StorageInfo.FileSize));
        }

        public Task<FileAgentResult> GetRealFileInfoAsync(FAInput input)
        {
            var file = new FileInfo(GetPath(string.Empty, ExtUtils.CurrentRegion.RegionId, input) ?? string.Empty);
            return Task.FromResult(new FileAgentResult
            {
                IsSuccess = file.Exists,
                RealFileInfo = file.Exists ? new RealFileInfo { FileSize = file.Length } : null
            });
        }

        public async Task<FileAgentResult> DownloadFileAsync(string token, int regionId, FAInput input, Stream output)
        {
            string path = GetPath(token, regionId, input);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new FileAgentResult { IsSuccess = false };
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                await source.CopyToAsync(output);
            }
            await output.FlushAsync();
            return new FileAgentResult { IsSuccess = true };
        }

        public async Task<FileAgentResult> WriteFileAsync(string token, int regionId, FAWriteFileInput input, Stream source)
        {
            using (var target = OpenWriteLocalFile(input.StorageInfo.StoragePath))
            {
                await source.CopyToAsync(target);
                return new FileAgentResult { IsSuccess = true };
            }
        }
    }
}
