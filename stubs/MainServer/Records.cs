// Stand-in for the document system's main server: its records (files, versions with their storage, download
// checks by region hash) and the answers it gives from them. An unknown id or hash answers result 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelvoZa.Common;
using MelvoZa.Document;
using MelvoZa.Downloader.Model;
using MelvoZa.FDFS;
using MelvoZa.Region;
using Newtonsoft.Json;

namespace MainServer
{
    public class FileRecord : IEDoc2File
    {
        public int Permission { get; set; }
    }

    public class VersionRecord : EDoc2FileStorageInfo
    {
        public int FileId { get; set; }
    }

    /// <summary>
    /// What an upload's regionHash names; FileName is the main server's own, optional.
    /// </summary>
    public class UploadRecord : RegionHashInfo
    {
        public string FileName { get; set; }
    }

    public class Records
    {
        private const int NotFound = 404;

        public List<FileRecord> Files { get; set; } = new List<FileRecord>();
        public List<VersionRecord> Versions { get; set; } = new List<VersionRecord>();

        /// <summary>
        /// Region hash → check. A document names its FileVerId (and isNeedEncryped); the rest comes from its version.
        /// </summary>
        public Dictionary<string, DiffDownLoadCheckResult> DownloadChecks { get; set; } = new Dictionary<string, DiffDownLoadCheckResult>();

        /// <summary>
        /// The download messages received, one line each.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        private readonly Dictionary<string, VersionRecord> secondPass = new Dictionary<string, VersionRecord>();

        public static Records Load(string path)
        {
            return JsonConvert.DeserializeObject<Records>(System.IO.File.ReadAllText(path));
        }

        public Dictionary<string, object> Answer(string module, string fun, Dictionary<string, string> args)
        {
            lock (this)
            {
                try
                {
                    switch (module + "." + fun)
                    {
                        case "RegionDocOperationApi.Close": return Close(args["regionHash"]);
                        case "RegionDocOperationApi.CheckSecondPass": return CheckSecondPass(args["regionHash"], args["fileMd5"]);
                        case "RegionDocOperationApi.UndoCreateFile": return UndoCreateFile(args["regionHash"]);
                        case "RegionDocOperationApi.GetDownloadCheckInfo": return GetDownloadCheckInfo(args);
                        case "FileManager.GetFileById": return Reply("file", File(Int(args, "fileId")));
                        case "FileManager.GetDoc2File": return Reply("file", File(Int(args, "fileId")) ?? File(Version(Int(args, "fileVerId"))?.FileId ?? 0));
                        case "FileManager.GetFileVerById": return Reply("fileVer", FileVer(Version(Int(args, "fileVerId"))));
                        case "FileManager.GetFileStorageInfo": return Reply("storage", Version(Int(args, "fileVerId")));
                        case "FileManager.GetAllFileVersion": return Reply("fileVers", File(Int(args, "fileId")) == null ? null : Versions.Where(v => v.FileId == Int(args, "fileId")).Select(FileVer).ToList());
                        case "FileManager.CalculatePermission": return Reply("permission", File(Int(args, "fileId"))?.Permission);
                        case "FileManager.SendDownloadMessage": return SendDownloadMessage(args);
                    }
                    return new Dictionary<string, object> { { "result", NotFound }, { "msg", "unknown call " + module + "." + fun } };
                }
                catch (Exception ex) when (ex is FormatException || ex is KeyNotFoundException || ex is JsonException)
                {
                    return new Dictionary<string, object> { { "result", 400 }, { "msg", ex.Message } };
                }
            }
        }

        private static int Int(Dictionary<string, string> args, string name)
        {
            return args.TryGetValue(name, out string value) && int.TryParse(value, out int number) ? number : 0;
        }

        private static Dictionary<string, object> Reply(string name, object value)
        {
            var reply = new Dictionary<string, object> { { "result", value == null ? NotFound : 0 } };
            if (value != null) reply.Add(name, value);
            return reply;
        }

        private FileRecord File(int fileId)
        {
            return Files.FirstOrDefault(f => f.FileId == fileId);
        }

        private VersionRecord Version(int fileVerId)
        {
            return Versions.FirstOrDefault(v => v.FileVerId == fileVerId);
        }

        private IEDoc2FileVer FileVer(VersionRecord version)
        {
            if (version == null) return null;
            return new IEDoc2FileVer
            {
                File_Id = version.FileId,
                File_VerId = version.FileVerId,
                File_Size = version.FileSize,
                File_VerName = version.FileName,
                File_VerExtName = Path.GetExtension(version.FileName ?? string.Empty)
            };
        }

        private static UploadRecord Decode(string regionHash)
        {
            string[] parts = regionHash.Split('|');
            return JsonConvert.DeserializeObject<UploadRecord>(Cryptography.DecodingFromBase64(parts[parts.Length - 1]));
        }

        /// <summary>
        /// Records the version that the regionHash names, with the size and MD5 of its stored file, or of the stored
        /// copy that a second pass found.
        /// </summary>
        private Dictionary<string, object> Close(string regionHash)
        {
            UploadRecord upload = Decode(regionHash);
            string path = secondPass.TryGetValue(regionHash, out VersionRecord copy) ? copy.StoragePath : upload.StoragePath;
            if (!System.IO.File.Exists(path))
            {
                return new Dictionary<string, object> { { "result", NotFound } };
            }
            secondPass.Remove(regionHash);
            FileRecord file = File(upload.FileId);
            if (file == null)
            {
                Files.Add(file = new FileRecord { FileId = upload.FileId, FileName = upload.FileName });
            }
            file.FileCurVerId = upload.FileVerId;
            Versions.RemoveAll(v => v.FileVerId == upload.FileVerId);
            Versions.Add(new VersionRecord
            {
                FileId = upload.FileId,
                FileVerId = upload.FileVerId,
                FileEntityId = upload.FileEntityId,
                FileName = upload.FileName ?? file.FileName,
                FileSize = new FileInfo(path).Length,
                FileMd5 = CrypFile.GetFileMD5(path),
                StoragePath = path,
                StoragePlatform = upload.StoragePlatform,
                StorageId = upload.StorageId,
                RegionId = upload.RegionId
            });
            Console.WriteLine($"Close fileId={upload.FileId} fileVerId={upload.FileVerId} path={path}");
            return new Dictionary<string, object> { { "result", 0 } };
        }

        private Dictionary<string, object> CheckSecondPass(string regionHash, string fileMd5)
        {
            VersionRecord copy = Versions.FirstOrDefault(v => string.Equals(v.FileMd5, fileMd5, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(v.StoragePath));
            if (copy != null) secondPass[regionHash] = copy;
            return new Dictionary<string, object> { { "result", 0 }, { "isSecondPass", copy != null } };
        }

        /// <summary>
        /// Drops the version of a new file that an upload created and did not finish.
        /// </summary>
        private Dictionary<string, object> UndoCreateFile(string regionHash)
        {
            UploadRecord upload = Decode(regionHash);
            if (!upload.IsUpdate) Versions.RemoveAll(v => v.FileVerId == upload.FileVerId);
            return new Dictionary<string, object> { { "result", 0 } };
        }

        private Dictionary<string, object> GetDownloadCheckInfo(Dictionary<string, string> args)
        {
            string regionHash = args["regionHash"].Split('|')[0];
            if (!DownloadChecks.TryGetValue(regionHash, out DiffDownLoadCheckResult check)) return Reply("data", null);
            var docs = new List<DownloadDocInfo>();
            foreach (var doc in check.DownloadDocInfos)
            {
                VersionRecord version = Version(doc.FileVerId);
                if (version == null) return Reply("data", null);
                docs.Add(new DownloadDocInfo
                {
                    FileId = version.FileId,
                    FileVerId = version.FileVerId,
                    FileName = version.FileName,
                    FileSize = version.FileSize,
                    StoragePlatform = version.StoragePlatform,
                    StorageId = version.StorageId,
                    isNeedEncryped = doc.isNeedEncryped
                });
            }
            if (args.ContainsKey("delCache")) DownloadChecks.Remove(regionHash);
            var data = args.ContainsKey("isDiff")
                ? new DiffDownLoadCheckResult { SourceFileVerId = check.SourceFileVerId }
                : new DownLoadCheckResult();
            data.RequiredPermission = check.RequiredPermission;
            data.RegionId = check.RegionId;
            data.RegionUrl = check.RegionUrl;
            data.RegionType = check.RegionType;
            data.DownloadDocInfos = docs;
            return Reply("data", data);
        }

        private Dictionary<string, object> SendDownloadMessage(Dictionary<string, string> args)
        {
            FileRecord file = File(Int(args, "fileId"));
            if (file == null) return Reply("file", null);
            args.TryGetValue("address", out string address);
            args.TryGetValue("code", out string code);
            Messages.Add($"SendDownloadMessage fileId={file.FileId} address={address} code={code}");
            Console.WriteLine(Messages[Messages.Count - 1]);
            return new Dictionary<string, object> { { "result", 0 } };
        }
    }
}
